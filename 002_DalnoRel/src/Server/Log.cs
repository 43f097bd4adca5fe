using System;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;

namespace DalnoRel.Server;

/// <summary>
/// Plugin logger. All output is prefixed <c>[DalnoRel]</c>. WARN,
/// ERROR and lifecycle events are also forwarded to the server
/// connection, gated on <c>ServerConnection.IsConnected</c>.
///
/// ERROR writes bypass the queue and are written synchronously before
/// the caller unwinds, so error-paths terminating the runtime cannot
/// truncate the record.
/// </summary>
public static class Log
{
    // Use DalnoRel to easily filter logs. This plugin is meant to be
    // small, unified, and communicative.
    private const string Prefix = "[DalnoRel]";

    /// <summary>
    /// Checked by every write, forward and the drain loop; once set, nothing further is queued,
    /// written or forwarded.
    /// </summary>
    internal static volatile bool ShuttingDown;

    /// <summary>
    /// Once 2048 lines are waiting, new lines are dropped and counted until the drain thread
    /// catches up.
    /// </summary>
    private const int QueueCapacity = 2048;
    /// <summary>
    /// The drain thread wakes at least this often even when no write signals it.
    /// </summary>
    private const int DrainIntervalMs = 50;

    private static readonly LogDrainQueue _queue = new(QueueCapacity);
    private static readonly ManualResetEventSlim _drainSignal = new(false);
    /// <summary>
    /// 0 until the first queued write starts the drain thread, then 1; swapped with CompareExchange
    /// so only one thread ever starts.
    /// </summary>
    private static int _drainStarted;

    private static string? _etoVersion;
    private static string? _pluginVersion;

    public static void Debug(string message) => Write($"{Prefix} DEBUG {Timestamp()} {message}");

    /// <summary>
    /// Structured DEBUG emit.
    /// </summary>
    public static void Debug(PluginLogEvent evt) =>
        Write($"{Prefix} DEBUG {Timestamp()} [{evt.EventCode}]{FormatFieldsSuffix(evt.Fields)}");

    public static void Info(string message) => Write($"{Prefix} {Timestamp()} {message}");

    public static void Info(PluginLogEvent evt) =>
        Write($"{Prefix} {Timestamp()} [{evt.EventCode}]{FormatFieldsSuffix(evt.Fields)}");

    /// <summary>
    /// Structured lifecycle event. Mirrors Info(evt) but also ships the
    /// event to the forwarder, which is gated on
    /// <c>ServerConnection.IsConnected</c>.
    /// </summary>
    public static void Lifecycle(PluginLogEvent evt)
    {
        // Written before forwarding, so the local line appears even when the forward is skipped or
        // fails.
        Write($"{Prefix} {Timestamp()} [{evt.EventCode}]{FormatFieldsSuffix(evt.Fields)}");
        ForwardStructured("info", evt);
    }

    public static void Warn(string message)
    {
        Write($"{Prefix} WARN {Timestamp()} {message}");
        ForwardLegacy("warn", message);
    }

    /// <summary>
    /// Structured WARN; the event is forwarded as a typed row.
    /// </summary>
    public static void Warn(PluginLogEvent evt)
    {
        Write($"{Prefix} WARN {Timestamp()} [{evt.EventCode}]{FormatFieldsSuffix(evt.Fields)}");
        ForwardStructured("warn", evt);
    }

    public static void Error(string message)
    {
        // Bypasses the queue, so the line reaches the command window on the caller's thread before
        // this returns.
        WriteSynchronous($"{Prefix} ERROR {Timestamp()} {message}");
        ForwardLegacy("error", message);
    }

    public static void Error(string message, Exception ex)
    {
        // Only the exception message is kept; type and stack trace are not logged.
        var combined = message + ": " + ex.Message;
        WriteSynchronous($"{Prefix} ERROR {Timestamp()} {combined}");
        ForwardLegacy("error", combined);
    }

    /// <summary>
    /// Structured ERROR — for sites where "failure X happened" is a
    /// discrete observable event rather than a tolerable anomaly.
    /// Written synchronously and forwarded as a typed row.
    /// </summary>
    public static void Error(PluginLogEvent evt)
    {
        WriteSynchronous($"{Prefix} ERROR {Timestamp()} [{evt.EventCode}]{FormatFieldsSuffix(evt.Fields)}");
        ForwardStructured("error", evt);
    }

    /// <summary>Re-entrancy guard so a forward that logs cannot forward again.</summary>
    private static bool _forwarding;

    private static void ForwardLegacy(string level, string message)
    {
        // A forward that itself logs a warning would otherwise forward again; _forwarding is a
        // plain static, not a per-thread flag.
        if (ShuttingDown || _forwarding) return;
        _forwarding = true;
        try
        {
            var connection = DalnoRelPlugin.Instance?.ServerConnection;
            if (connection == null || !connection.IsConnected) return;
            ResolveVersions();
            // Only the message length is sent, not its text.
            connection.NotifyPluginError(level, message.Length, _etoVersion, _pluginVersion);
        }
        catch (Exception ex)
        {
            // Goes through Write, which never forwards, so a failing forward cannot loop.
            Write($"{Prefix} WARN {Timestamp()} log forward failed: {ex.GetType().Name}");
        }
        finally
        {
            _forwarding = false;
        }
    }

    /// <summary>
    /// Typed forward: ships the event as a row so the aggregator keeps
    /// per-param granularity.
    /// </summary>
    private static void ForwardStructured(string level, PluginLogEvent evt)
    {
        if (ShuttingDown || _forwarding) return;
        _forwarding = true;
        try
        {
            var connection = DalnoRelPlugin.Instance?.ServerConnection;
            if (connection == null || !connection.IsConnected) return;
            ResolveVersions();
            connection.NotifyPluginError(level, evt, _etoVersion, _pluginVersion);
        }
        catch (Exception ex)
        {
            Write($"{Prefix} WARN {Timestamp()} log forward failed: {ex.GetType().Name}");
        }
        finally
        {
            _forwarding = false;
        }
    }

    // Writes locally only and never forwards, so a failing forward
    // cannot recurse.
    internal static void WriteForwardFault(Exception ex)
    {
        // Null input gives "UnknownException" instead of throwing.
        var exceptionClassName = ex?.GetBaseException().GetType().Name ?? "UnknownException";
        Write($"{Prefix} WARN {Timestamp()} log forward failed: {exceptionClassName}");
    }

    /// <summary>
    /// Lazy version strings, cached once resolved.
    /// </summary>
    private static void ResolveVersions()
    {
        // ??= leaves a null result unresolved, so it is retried on the next forward.
        _etoVersion ??= typeof(Eto.Forms.Application).Assembly.GetName().Version?.ToString();
        _pluginVersion ??= DalnoRelPlugin.Instance?.Version;
    }

    private static string FormatFieldsSuffix(System.Collections.Generic.Dictionary<string, object?>? fields)
    {
        if (fields == null || fields.Count == 0) return string.Empty;
        var parts = new System.Collections.Generic.List<string>(fields.Count);
        foreach (var (k, v) in fields)
        {
            // Values use their default ToString; null values render as "k=" with nothing after.
            parts.Add($"{k}={v}");
        }
        // Leading space separates the fields from the event code, e.g. "[X] a=1 b=2".
        return " " + string.Join(" ", parts);
    }

    private static void Write(string line)
    {
        if (ShuttingDown) return;
        EnsureDrainStarted();
        // A full queue drops the line silently here; the drop count is reported on the next flush.
        _queue.TryEnqueue(line);
        // Wakes the drain thread early instead of waiting out the 50 ms interval.
        _drainSignal.Set();
    }

    private static void WriteSynchronous(string line)
    {
        if (ShuttingDown) return;
        WriteToRhino(line);
    }

    private static void WriteToRhino(string line)
    {
        try
        {
            // Host exceptions are swallowed so logging never throws into the caller.
            Rhino.RhinoApp.WriteLine(line);
        }
        catch
        {
            // Host may already be torn down.
        }
    }

    private static void EnsureDrainStarted()
    {
        if (Interlocked.CompareExchange(ref _drainStarted, 1, 0) != 0) return;
        // LongRunning gives the loop its own thread instead of tying up a thread-pool worker for
        // the plugin's lifetime.
        Task.Factory.StartNew(
            DrainLoop,
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private static void DrainLoop()
    {
        while (!ShuttingDown)
        {
            try
            {
                _drainSignal.Wait(DrainIntervalMs);
                // Reset after the wait so writes arriving during the flush wake the next
                // iteration.
                _drainSignal.Reset();
            }
            catch (ObjectDisposedException)
            {
                // The signal being disposed ends the loop the same way shutdown does.
                break;
            }
            FlushQueue();
        }
        // Discard whatever is still queued once the loop ends.
        _queue.DrainTo(_ => { });
    }

    private static void FlushQueue()
    {
        var result = _queue.DrainTo(WriteToRhino);
        if (result.Dropped > 0)
        {
            // Written straight to Rhino, so the drop notice cannot itself be dropped.
            WriteToRhino($"{Prefix} WARN {Timestamp()} [LOG_LINES_DROPPED] count={result.Dropped}");
        }
    }

    /// <summary>
    /// Local wall-clock time to the millisecond, e.g. "14:03:07.125".
    /// </summary>
    private static string Timestamp() => DateTime.Now.ToString("HH:mm:ss.fff");
}
