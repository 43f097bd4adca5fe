/*
 * Receives raw strings from the WebView host, logs a warning when the rate tracker reports a
 * burst, and hands each string to CommandQueueParser. The parser calls back with a command name
 * and payload, an invalid signal, or an oversize signal. Valid commands are raised through
 * CommandReceived; oversized ones are logged and answered with an error toast through the
 * messenger. Dispose detaches from the host, after which incoming messages are ignored.
 */
using System.Text.Json;
using DalnoRel.Server;
namespace DalnoRel.UI;
/// <summary>
/// Routes native→host JSON commands from the WebView to a handler.
/// Handles parsing, rate-limit logging, and size/invariant validation.
/// </summary>
public sealed class CommandChannel : IDisposable
{
    private const int RateWarnThreshold = 200;
    private const long RateWindowMs = 1000;
    private const string OversizedToast = "Message too large to send";
    private readonly WebViewHost _webViewHost;
    private readonly HostMessenger _messenger;
    private readonly MessageRateTracker _rateTracker = new(RateWarnThreshold, RateWindowMs);
    private bool _disposed;
    public event Action<string, JsonElement>? CommandReceived;
    public CommandChannel(WebViewHost webViewHost, HostMessenger messenger)
    {
        _webViewHost = webViewHost;
        _messenger = messenger;
        _webViewHost.NativeMessageReceived += OnNativeMessage;
    }
    private void OnNativeMessage(string message)
    {
        if (_disposed) return;
        // A burst only produces a warning; the message is still parsed and dispatched.
        if (_rateTracker.Record(Environment.TickCount64))
            Log.Warn(new PluginLogEvent("WEBVIEW_CMD_RATE_EXCEEDED", new Dictionary<string, object?>
            {
                ["window_count"] = _rateTracker.CurrentWindowCount,
                ["threshold_count"] = RateWarnThreshold,
                ["window_ms"] = RateWindowMs,
            }));
        CommandQueueParser.ParseCommand(message,
            (cmd, payload) => CommandReceived?.Invoke(cmd, payload),
            () => Log.Warn(new PluginLogEvent("WEBVIEW_CMD_INVALID", new Dictionary<string, object?> { ["json_length"] = message.Length })),
            () => RejectOversized(message.Length)
        );
    }
    private void RejectOversized(int length)
    {
        Log.Warn(new PluginLogEvent("WEBVIEW_CMD_OVERSIZED", new Dictionary<string, object?>
        {
            ["json_length"] = length,
            ["max_json_length"] = CommandQueueParser.MaxMessageLength,
        }));
        _messenger.Post(HostMessages.ShowToast(OversizedToast, "error"));
    }
    public void Dispose()
    {
        // The _disposed flag makes repeated Dispose calls harmless and drops messages that arrive
        // after disposal.
        if (_disposed) return;
        _disposed = true;
        _webViewHost.NativeMessageReceived -= OnNativeMessage;
    }
}
public static class CommandQueueParser
{
    /// <summary>
    /// The limit counts UTF-16 chars of the string, not bytes: 8 * 1024 * 1024 = 8,388,608.
    /// </summary>
    public const int MaxMessageLength = 8 * 1024 * 1024;
    public static void ParseCommand(
        string json,
        Action<string, JsonElement> onCommand,
        Action onInvalid,
        Action onOversized)
    {
        // Empty or whitespace-only input is dropped without calling any callback.
        if (string.IsNullOrWhiteSpace(json)) return;
        // Size is checked before parsing, so oversized input is never deserialized.
        if (json.Length > MaxMessageLength)
        {
            onOversized();
            return;
        }
        JsonElement root;
        try
        {
            root = JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch (JsonException)
        {
            onInvalid();
            return;
        }
        // The root must be an object whose "cmd" is a non-empty string; for example, [1] or
        // {"cmd":5} goes to onInvalid.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("cmd", out var cmdEl) ||
            cmdEl.ValueKind != JsonValueKind.String)
        {
            onInvalid();
            return;
        }
        var cmd = cmdEl.GetString();
        if (string.IsNullOrEmpty(cmd))
        {
            onInvalid();
            return;
        }
        // The whole root object, "cmd" included, is passed as the payload.
        onCommand(cmd, root);
    }
}
