using DalnoRel.Server.Ops;
using Rhino;

namespace DalnoRel.Server;

/// <summary>
/// Optional layer and color fill-in for batch operations.
/// </summary>
public sealed class BatchDefaults
{
    public string? Layer { get; private init; }

    /// <summary>Color as a string read from the <c>color</c> key.</summary>
    public string? ColorHex { get; private init; }

    /// <summary>
    /// Parse the optional <c>defaults</c> payload: absent keys and absent defaults mean no
    /// fill-in (null); present keys are read through <see cref="ArgHelper.GetOptionalString"/>
    /// and <c>GetColorStringFromKey</c>.
    /// </summary>
    public static BatchDefaults? From(Dictionary<string, object?>? raw)
    {
        // An empty payload is treated the same as an absent one.
        if (raw is null || raw.Count == 0)
            return null;

        var layer = ArgHelper.GetOptionalString(raw, "layer");
        // A color key with a null value is skipped without calling GetColorStringFromKey.
        var colorHex = ArgHelper.HasNonNull(raw, "color")
            ? ArgHelper.GetColorStringFromKey(raw, "color")
            : null;

        // When both values come out null, the result is null rather than an empty defaults object,
        // so callers test for null only.
        return layer is null && colorHex is null
            ? null
            : new BatchDefaults { Layer = layer, ColorHex = colorHex };
    }
}
