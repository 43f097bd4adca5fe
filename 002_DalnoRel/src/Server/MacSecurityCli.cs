using System.Diagnostics;
using System.Text;

namespace DalnoRel.Server;

/// <summary>The outcome of one bounded <c>security</c> invocation.</summary>
internal sealed class SecurityRunResult
{
    internal SecurityRunResult(bool timedOut, int exitCode, string output, int errorLength)
    {
        TimedOut = timedOut;
        ExitCode = exitCode;
        Output = output;
        ErrorLength = errorLength;
    }

    internal bool TimedOut { get; }
    internal int ExitCode { get; }
    internal string Output { get; }
    internal int ErrorLength { get; }
    /// <summary>
    /// The shared instance is immutable, so every timeout can return the same object.
    /// </summary>
    internal static readonly SecurityRunResult TimedOutResult = new(true, -1, "", 0);
}

/// <summary>
/// Bounded invocation of the macOS <c>security</c> CLI plus its exit-code classification.
/// Every read, write and delete is independently bounded by its own timeout.
/// </summary>
internal static class MacSecurityCli
{
    /// <summary>
    /// <c>security</c> exits 44 when the item it targets does not exist. This is the one
    /// non-zero outcome that is a normal answer rather than a failure.
    /// </summary>
    internal const int ItemNotFoundExitCode = 44;

    internal static SecurityOutcome Classify(int exitCode) => exitCode switch
    {
        0 => SecurityOutcome.Succeeded,
        ItemNotFoundExitCode => SecurityOutcome.ItemNotFound,
        _ => SecurityOutcome.Failed
    };

    /// <summary>
    /// Run one <c>security</c> invocation, bounded by <paramref name="timeoutMs"/> from start to
    /// drained output. A run that does not finish in time is killed and returns
    /// <see cref="SecurityRunResult.TimedOutResult"/>.
    /// </summary>
    internal static SecurityRunResult Run(
        string fileName, string? standardInput, int timeoutMs, IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardInput = standardInput is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        if (standardInput is not null)
            startInfo.StandardInputEncoding = new UTF8Encoding(false);
        foreach (var arg in arguments)
            startInfo.ArgumentList.Add(arg);

        var clock = Stopwatch.StartNew();
        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Both pipes are drained at the same time, so a full stderr buffer cannot block the child
        // while stdout is being read.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        var drained = Task.WhenAll(stdoutTask, stderrTask);
        // Touch Exception so a faulted pipe read cannot surface later as an unobserved task.
        _ = drained.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        if (standardInput is not null)
        {
            // Input is written after the readers start, so a child that writes while reading
            // cannot deadlock against a full pipe.
            process.StandardInput.Write(standardInput);
            process.StandardInput.Close();
        }

        // One timeout covers both the exit and the drain; for example, 5000 ms with 4200 ms spent
        // on the exit leaves 800 ms to drain.
        var completed = process.WaitForExit(timeoutMs) && drained.Wait(RemainingMs(timeoutMs, clock));
        if (!completed)
        {
            KillTree(process);
            return SecurityRunResult.TimedOutResult;
        }

        // Only stderr's length is kept, so its contents never leave this method.
        return new SecurityRunResult(false, process.ExitCode, stdoutTask.Result, stderrTask.Result.Length);
    }

    private static int RemainingMs(int timeoutMs, Stopwatch clock)
        => (int)Math.Max(0, timeoutMs - clock.ElapsedMilliseconds);

    private static void KillTree(Process process)
    {
        // The whole tree is killed so that no child process holds the pipes open.
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* already gone */ }
    }
}
