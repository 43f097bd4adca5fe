// Stand-in for Rhino.Commands: the Command base a plug-in derives from and the command/undo
// events Rhino raises around commands (run by Rhino.Runtime.StandInHost.RunCommand).
using Rhino.PlugIns;

namespace Rhino.Commands;

/// <summary>
/// Rhino's Result also has UnknownCommand, CancelModelessDialog and ExitRhino; this stub has only
/// these four values.
/// </summary>
public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { Interactive, Scripted }

public abstract class Command
{
    public abstract string EnglishName { get; }

    public PlugIn PlugIn { get; internal set; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

    public static event EventHandler<CommandEventArgs>? BeginCommand;
    public static event EventHandler<CommandEventArgs>? EndCommand;
    public static event EventHandler<UndoRedoEventArgs>? UndoRedo;

    internal static void RaiseBegin(string name) =>
        BeginCommand?.Invoke(null, new CommandEventArgs { CommandEnglishName = name, CommandResult = Result.Nothing });

    internal static void RaiseEnd(string name, Result result) =>
        EndCommand?.Invoke(null, new CommandEventArgs { CommandEnglishName = name, CommandResult = result });

    internal static void RaiseUndoRedo(UndoRedoEventArgs e) => UndoRedo?.Invoke(null, e);
}

public class CommandEventArgs : EventArgs
{
    public string CommandEnglishName { get; init; } = "";
    public Result CommandResult { get; init; }
}

public class UndoRedoEventArgs : EventArgs
{
    public bool IsBeginUndo { get; init; }
    public bool IsEndUndo { get; init; }
    /// <summary>Always false: the stand-in keeps no redo records.</summary>
    public bool IsEndRedo { get; init; }
    public uint UndoSerialNumber { get; init; }
}
