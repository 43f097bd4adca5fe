using System.Text.Json;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

// Router for inbound JSON-RPC envelopes. Handlers are registered by method name
// and receive the envelope's params.
internal sealed class JsonRpcRouter
{
    /// <summary>
    /// Ordinal comparison makes method names match case-sensitively and ignores culture.
    /// </summary>
    private readonly Dictionary<string, Action<string, JsonElement?>> _requestHandlers =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, Action<JsonElement?>> _notificationHandlers =
        new(StringComparer.Ordinal);

    public void OnRequest(string method, Action<string, JsonElement?> handler)
    {
        // Registering the same method again replaces the earlier handler, with no error.
        _requestHandlers[method] = handler;
    }

    public void OnNotification(string method, Action<JsonElement?> handler)
    {
        _notificationHandlers[method] = handler;
    }

    // Routes an inbound envelope: envelopes with an id go to the request registry with the
    // id preserved so the handler can answer, and are dropped if no handler is registered;
    // envelopes without an id go to the notification registry, falling back to the
    // unhandled sink; envelopes with no method are ignored.
    public void Route(JsonRpcEnvelope envelope)
    {
        if (envelope.Method is null)
        {
            return;
        }
        // Any non-null id, including an empty string, marks the envelope as a request.
        if (envelope.Id is not null)
        {
            if (_requestHandlers.TryGetValue(envelope.Method, out var requestHandler))
            {
                requestHandler(envelope.Id, envelope.Params);
            }
            // Unmatched requests are dropped rather than passed to the unhandled sink, which takes
            // notifications only.
            return;
        }
        if (_notificationHandlers.TryGetValue(envelope.Method, out var notificationHandler))
        {
            notificationHandler(envelope.Params);
            return;
        }
        // With no sink set, an unmatched notification is silently dropped.
        _unhandledNotificationSink?.Invoke(envelope.Method, envelope.Params);
    }

    private Action<string, JsonElement?>? _unhandledNotificationSink;

    public void OnUnhandledNotification(Action<string, JsonElement?> sink)
    {
        // Only one sink is kept; a later call replaces the earlier one.
        _unhandledNotificationSink = sink;
    }
}
