/*
 * Maps each panel-open trigger to its snake_case wire string.
 */
namespace DalnoRel.Server;

public static class PanelOpenTriggers
{
    /// <summary>
    /// Any other value, such as an out-of-range cast integer, throws rather than sending an unknown
    /// string.
    /// </summary>
    public static string ToWire(PanelOpenTrigger trigger) => trigger switch
    {
        PanelOpenTrigger.FirstRunAuto => "first_run_auto",
        PanelOpenTrigger.Command => "command",
        PanelOpenTrigger.Rhino => "rhino",
        _ => throw new ArgumentOutOfRangeException(nameof(trigger), trigger, null),
    };
}
