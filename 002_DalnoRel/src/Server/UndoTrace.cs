using System.Diagnostics;
using Rhino;

namespace DalnoRel.Server;

/// <summary>
/// Development-only register log for the Rhino undo queue, appended to undo-trace.log under
/// the local application data folder and echoed to the plugin log. The snapshot call compiles
/// away unless DEV_BUILD is defined.
/// </summary>
internal static class UndoTrace
{
    private static readonly string TracePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalnoRel", "dev", "undo-trace.log");

    /// <summary>
    /// Reading these registers is the only doc access; it happens only when Snapshot is compiled
    /// in.
    /// </summary>
    private static string Registers(RhinoDoc doc) =>
        $"next_sn={doc.NextUndoRecordSerialNumber} cur_sn={doc.CurrentUndoRecordSerialNumber} undo_active={B(doc.UndoActive)} redo_active={B(doc.RedoActive)} rec_active={B(doc.UndoRecordingIsActive)} rec_enabled={B(doc.UndoRecordingEnabled)}";

    /// <summary>
    /// Under Conditional, without DEV_BUILD the call is removed along with its argument evaluation,
    /// Registers included.
    /// </summary>
    [Conditional("DEV_BUILD")]
    public static void Snapshot(string step, RhinoDoc doc) => Emit($"step={step} {Registers(doc)}");

    private static void Emit(string line)
    {
        // Local wall-clock time without a date, so lines from different days cannot be told apart.
        var entry = $"{DateTime.Now:HH:mm:ss.fff} {line}";
        Log.Info("[undo-trace] " + line);
        try
        {
            // Write failures are ignored, but the line is still sent to the plugin log first.
            Directory.CreateDirectory(Path.GetDirectoryName(TracePath)!);
            File.AppendAllText(TracePath, entry + Environment.NewLine);
        }
        catch { }
    }

    private static string B(bool value) => value ? "1" : "0";
}
