/*
 * Toggles the panel from the DalnoRelStaging command, closing it if visible and otherwise marking
 * a pending Command open trigger on the plugin before opening it. If opening throws, the trigger
 * is cleared, the failure is logged and the command fails.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace DalnoRel;

public class DalnoRelCommand : Command
{
    public DalnoRelCommand()
    {
        // Each construction overwrites Instance with the newest command object.
        Instance = this;
    }

    ///<summary>The only instance of the DalnoRelCommand command.</summary>
    public static DalnoRelCommand Instance { get; private set; }

    public override string EnglishName => "DalnoRelStaging";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var panelId = typeof(DalnoRelPanel).GUID;
        if (Panels.IsPanelVisible(panelId))
        {
            Panels.ClosePanel(panelId);
        }
        else
        {
            // The trigger is recorded only when PlugIn is a DalnoRelPlugin; the panel is still
            // opened either way.
            var plugin = PlugIn as DalnoRelPlugin;
            plugin?.SetPendingOpenTrigger(PanelOpenTrigger.Command);
            try
            {
                Panels.OpenPanel(panelId);
            }
            catch (Exception ex)
            {
                // Clears the trigger set above so it does not stay pending after the failed open.
                plugin?.ClearPendingOpenTrigger();
                Log.Error(new PluginLogEvent("PANEL_OPEN_FAILED", new Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name,
                }));
                return Result.Failure;
            }
        }

        return Result.Success;
    }
}
