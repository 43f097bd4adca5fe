using System;
using Rhino;
using Rhino.Commands;

namespace DalnoRel
{
    public class DalnoRelCommand: Command
    {
        public DalnoRelCommand()
        {
            Instance = this;
        }
        ///<summary>The only instance of this command.</summary>
        public static DalnoRelCommand Instance { get; private set; }


        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "DalnoRel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The panel is looked up by its class GUID, so this must match the id under which
            // DalnoRelPanel was registered with Rhino.UI.Panels.
            Guid id = typeof(DalnoRelPanel).GUID;
            // Each run toggles visibility rather than always opening, so repeating the command
            // hides the panel.
            if (Rhino.UI.Panels.IsPanelVisible(id))
                Rhino.UI.Panels.ClosePanel(id);
            else
                Rhino.UI.Panels.OpenPanel(id);
            return Result.Success;
        }
    }
}
