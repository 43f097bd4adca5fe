using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Rhino;
using Rhino.Runtime;
using Rhino.UI.EtoStandIn;

// The Rhino stand-in's UI thread, document and services ports are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalnoRel.Tests;

/// <summary>Rhino's part for the tests: the UI thread, the Eto platform and a fresh document.</summary>
internal static class TestHost
{
    static TestHost()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalnorel-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("RHINO_STANDIN_SETTINGS_DIR", Path.Combine(dir, "settings"));
        Environment.SetEnvironmentVariable("DALNOREL_SERVER_URL", "ws://127.0.0.1:10000/ws");
        Environment.SetEnvironmentVariable("DALNOREL_CORE_API_URL", "http://127.0.0.1:10001");
        Environment.SetEnvironmentVariable("DALNOREL_AUTH_URL", "http://127.0.0.1:10002");
        var browser = Path.GetFullPath(Path.Combine(RepoRoot, "stubs", "browser"));
        Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
        UiThread.Start();
        EtoHost.Initialize();
    }

    public static string RepoRoot => Path.GetFullPath(Path.Combine(SourceDir(), "..", ".."));

    private static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    /// <summary>Opens a new empty document, as Rhino's New does.</summary>
    public static RhinoDoc NewDoc() => StandInHost.OpenDocument();

    public static T Ui<T>(Func<T> f) => UiThread.Invoke(f);

    public static void Ui(Action a) => UiThread.Invoke(a);

    /// <summary>Polls until the condition holds, letting the UI thread run in between.</summary>
    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return condition();
    }
}

/// <summary>The services stand-in (sign-in, agent server, Core API) as its own process, with its
/// console: lines typed to it and lines it prints.</summary>
public sealed class ServicesFixture : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public ServicesFixture()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "DalnoRel.Services.dll");
        var accounts = Path.Combine(TestHost.RepoRoot, "stubs", "Services", "accounts.json");
        var info = new ProcessStartInfo("dotnet", $"\"{dll}\" \"{accounts}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
        };
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        if (!WaitForLine(l => l.Contains("services up"), 20000))
            throw new InvalidOperationException("services did not start");
    }

    /// <summary>Types a line at the services' console.</summary>
    public void Type(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Picks the account the next sign-in uses, at the console, and waits until it is taken.</summary>
    public void ChooseAccount(string email)
    {
        ClearLines();
        Type("login " + email);
        Assert.True(WaitForLine(l => l == "next sign-in: " + email));
    }

    public bool WaitForLine(Func<string, bool> match, int timeoutMs = 10000) =>
        TestHost.WaitUntil(() => { lock (_lines) return _lines.Any(match); }, timeoutMs);

    public void ClearLines() { lock (_lines) _lines.Clear(); }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

[CollectionDefinition("services")]
public sealed class ServicesCollection : ICollectionFixture<ServicesFixture> { }
