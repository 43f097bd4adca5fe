// Stand-in for Rhino's own part of a session, for the host program and the tests: opening a
// document, loading a plug-in as Rhino does, and running commands (the plug-in's and the few
// built-in ones whose effects plug-ins listen for). Everything runs on the UI thread.
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime;

public static class StandInHost
{
    private static readonly List<PlugIn> Loaded = new();
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Closes the open document, if any, and opens a new empty one, raising the events
    /// Rhino raises: NewDocument, BeginOpenDocument, EndOpenDocument, ActiveDocumentChanged.</summary>
    public static RhinoDoc OpenDocument() => UiThread.Invoke(() =>
    {
        CloseDocumentOnUi();
        return RhinoDoc.Open();
    });

    /// <summary>Closes the open document (CloseDocument, ActiveDocumentChanged) and disposes its panels.</summary>
    public static void CloseDocument() => UiThread.Invoke(CloseDocumentOnUi);

    /// <summary>Creates the assembly's PlugIn subclass and its Command subclasses, as Rhino does,
    /// then calls the plug-in's load. Throws when the load does not succeed.</summary>
    public static PlugIn LoadPlugIn(Assembly assembly) => UiThread.Invoke(() =>
    {
        var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        var plugInType = types.Single(t => typeof(PlugIn).IsAssignableFrom(t));
        var plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
        foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            command.PlugIn = plugIn;
            Commands[command.EnglishName] = command;
        }
        var message = "";
        if (plugIn.Load(ref message) != LoadReturnCode.Success)
            throw new InvalidOperationException($"Plug-in {plugIn.Name} failed to load: {message}");
        Loaded.Add(plugIn);
        return plugIn;
    });

    /// <summary>Runs a plug-in command or one of the built-ins SelAll, SelNone, Delete, Undo, Exit,
    /// between Command.BeginCommand and Command.EndCommand. True when it succeeds.</summary>
    public static bool RunCommand(string englishName) => UiThread.Invoke(() =>
    {
        var builtIn = BuiltIns.Keys.FirstOrDefault(k => string.Equals(k, englishName, StringComparison.OrdinalIgnoreCase));
        Func<RhinoDoc?, Result>? body = builtIn != null ? BuiltIns[builtIn]
            : Commands.TryGetValue(englishName, out var command) ? doc => command.Run(doc!, RunMode.Interactive)
            : null;
        if (body == null)
        {
            RhinoApp.WriteLine($"Unknown command: {englishName}");
            return false;
        }
        var name = builtIn ?? Commands[englishName].EnglishName;
        Command.RaiseBegin(name);
        var result = Result.Failure;
        try
        {
            result = RunInUndoRecord(name, body);
        }
        finally
        {
            Command.RaiseEnd(name, result);
        }
        return result == Result.Success;
    });

    private static readonly Dictionary<string, Func<RhinoDoc?, Result>> BuiltIns = new()
    {
        ["SelAll"] = doc => doc != null && doc.Objects.SelectAll() > 0 ? Result.Success : Result.Nothing,
        ["SelNone"] = doc => doc != null && doc.Objects.UnselectAll() > 0 ? Result.Success : Result.Nothing,
        ["Delete"] = DeleteSelected,
        ["Undo"] = doc => doc != null && doc.Undo() ? Result.Success : Result.Nothing,
        ["Exit"] = Exit,
    };

    /// <summary>As in Rhino, a command's document changes form one undo record (Undo and Exit excepted).</summary>
    private static Result RunInUndoRecord(string name, Func<RhinoDoc?, Result> body)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || name is "Undo" or "Exit") return body(doc);
        var serial = doc.BeginUndoRecord(name);
        try { return body(doc); }
        finally { if (serial != 0) doc.EndUndoRecord(serial); }
    }

    private static Result DeleteSelected(RhinoDoc? doc)
    {
        if (doc == null) return Result.Nothing;
        var deleted = doc.Objects.GetSelectedObjects(false, false).ToList().Count(o => doc.Objects.Delete(o, true));
        return deleted > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>Closing, the document's close, then each plug-in's OnShutdown and a save of its settings.</summary>
    private static Result Exit(RhinoDoc? doc)
    {
        RhinoApp.BeginClosing();
        CloseDocumentOnUi();
        foreach (var plugIn in Loaded)
        {
            plugIn.Shutdown();
            plugIn.SaveSettings();
        }
        return Result.Success;
    }

    private static void CloseDocumentOnUi()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        doc.Close();
        UI.Panels.DocumentClosed(doc.RuntimeSerialNumber);
    }
}
