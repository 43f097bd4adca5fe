namespace DalnoRel.Server
{
    using System;
    using DalnoRel.Server.Models;

    /// <summary>
    /// Maps a Rhino unit system name onto the wire unit system by exact,
    /// case-sensitive name; anything else falls back to Unset.
    /// </summary>
    internal static class DocumentUnits
    {
        internal static bool TryFromRhinoName(string rhinoName, out DocumentUnitSystem units)
        {
            // The round-trip check rejects numeric strings such as "3" that Enum.TryParse would
            // accept, and combined-flag names.
            if (Enum.TryParse(rhinoName, false, out units) && units.ToString() == rhinoName)
            {
                return true;
            }

            units = DocumentUnitSystem.Unset;
            return false;
        }
    }
}
