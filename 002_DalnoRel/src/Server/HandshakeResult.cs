using DalnoRel.Server.Models;

namespace DalnoRel.Server;

// Capability handshake outcome discriminated by kind.
//
// The "variant" payloads live on a sealed record alongside the raw `code` / `message` /
// `retry_after_ms` fields; which of them is populated depends on `.Kind`.
public sealed record HandshakeResult(
    HandshakeOutcomeKind Kind,
    WelcomePayload? Welcome = null,
    string? Code = null,
    string? Message = null,
    long? RetryAfterMs = null)
{
    /// <summary>
    /// Only Welcome is set; Code, Message and RetryAfterMs stay null for this kind.
    /// </summary>
    public static HandshakeResult ForWelcome(WelcomePayload welcome) =>
        new(HandshakeOutcomeKind.Welcome, Welcome: welcome);

    public static HandshakeResult Rejected(string code, string message) =>
        new(HandshakeOutcomeKind.Rejected, Code: code, Message: message);

    public static HandshakeResult BusyElsewhere(string message) =>
        new(HandshakeOutcomeKind.BusyElsewhere, Message: message);

    /// <summary>
    /// A null retryAfterMs means the server gave no delay hint, not a zero delay.
    /// </summary>
    public static HandshakeResult RateLimited(string message, long? retryAfterMs) =>
        new(HandshakeOutcomeKind.RateLimited, Message: message, RetryAfterMs: retryAfterMs);

    /// <summary>
    /// Shared instances carry no payload, so every field but Kind is null.
    /// </summary>
    public static readonly HandshakeResult PendingActivation =
        new(HandshakeOutcomeKind.PendingActivation);

    public static readonly HandshakeResult Closed = new(HandshakeOutcomeKind.Closed);
}
