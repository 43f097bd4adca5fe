/*
 * Runs the client side of the connect handshake over a WebSocket transport. It sends the hello
 * payload once inside a connect/hello envelope, then reads frames until one settles the outcome.
 * Each frame is parsed as a typed envelope, and only the payload of a recognized type is
 * deserialized further. Frames that parse to null, and envelope types other than the three handled
 * ones, are skipped, so reading continues. A closed frame, a transport leaving the Open state, or
 * a cancellation request ends in the Closed result.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalnoRel.Server.Models;

namespace DalnoRel.Server
{
    internal sealed class HandshakeClient
    {
        private const string BusyElsewhereCode = "BUSY_ELSEWHERE";
        private const string RateLimitedCode = "RATE_LIMITED";
        private readonly JsonSerializerOptions _jsonOpts;

        public HandshakeClient(JsonSerializerOptions jsonOpts)
        {
            _jsonOpts = jsonOpts;
        }

        public async Task<HandshakeResult> PerformAsync(
            IWebSocketTransport transport,
            HelloPayload hello,
            CancellationToken cancellationToken)
        {
            var envelope = new { type = "connect/hello", payload = hello };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, _jsonOpts);
            await transport.SendAsync(bytes, cancellationToken).ConfigureAwait(false);

            while (transport.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var frame = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                if (frame.Kind == TransportFrameKind.Closed)
                {
                    return HandshakeResult.Closed;
                }

                var parsed = JsonSerializer.Deserialize<HandshakeEnvelope>(frame.Text, _jsonOpts);
                if (parsed is null)
                {
                    continue;
                }

                switch (parsed.Type)
                {
                    case "connect/welcome":
                        var welcome = parsed.Payload is { } welcomePayload
                            ? JsonSerializer.Deserialize<WelcomePayload>(welcomePayload, _jsonOpts)
                            : null;
                        return HandshakeResult.ForWelcome(welcome);

                    case "connect/pending_activation":
                        return HandshakeResult.PendingActivation;

                    case "connect/error":
                        var err = parsed.Payload is { } errorPayload
                            ? JsonSerializer.Deserialize<ConnectErrorPayload>(errorPayload, _jsonOpts)
                            : null;
                        // A connect/error with no payload, or with a missing code or message,
                        // still yields a result: code UNKNOWN with message "Unknown error", which
                        // falls through to Rejected.
                        var code = err?.Code ?? "UNKNOWN";
                        var message = err?.Message ?? "Unknown error";
                        // Only these two exact codes get their own results; any other code becomes
                        // Rejected.
                        if (code == BusyElsewhereCode)
                        {
                            return HandshakeResult.BusyElsewhere(message);
                        }
                        if (code == RateLimitedCode)
                        {
                            // The retry delay comes from the server's error payload and is null
                            // when the payload has none or is missing.
                            return HandshakeResult.RateLimited(message, err?.RetryAfterMs);
                        }

                        return HandshakeResult.Rejected(code, message);
                }
            }

            return HandshakeResult.Closed;
        }
    }
}
