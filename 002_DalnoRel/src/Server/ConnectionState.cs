namespace DalnoRel.Server;

// Connection state raised to the UI, discriminated by kind.
//
// Code is set only for Rejected, RetryDelay only for RateLimited; Message carries the banner text
// of the kinds that show one.
public sealed record ConnectionState(
    ConnectionStateKind Kind,
    string? Code = null,
    string? Message = null,
    TimeSpan? RetryDelay = null)
{
    public static readonly ConnectionState Disconnected = new(ConnectionStateKind.Disconnected);
    public static readonly ConnectionState Connecting = new(ConnectionStateKind.Connecting);
    public static readonly ConnectionState Handshaking = new(ConnectionStateKind.Handshaking);
    public static readonly ConnectionState Active = new(ConnectionStateKind.Active);
    public static readonly ConnectionState PendingActivation = new(ConnectionStateKind.PendingActivation);
    public static readonly ConnectionState ShuttingDown = new(ConnectionStateKind.ShuttingDown);

    public static ConnectionState Reconnecting(string message) =>
        new(ConnectionStateKind.Reconnecting, Message: message);

    /// <summary>
    /// The delay is the wait before the next attempt; the reconnect loop reads it back from State.
    /// </summary>
    public static ConnectionState RateLimited(string message, TimeSpan retryDelay) =>
        new(ConnectionStateKind.RateLimited, Message: message, RetryDelay: retryDelay);

    public static ConnectionState Rejected(string code, string message) =>
        new(ConnectionStateKind.Rejected, Code: code, Message: message);

    public static ConnectionState BusyElsewhere(string message) =>
        new(ConnectionStateKind.BusyElsewhere, Message: message);

    public static ConnectionState Displaced(string message) =>
        new(ConnectionStateKind.Displaced, Message: message);
}
