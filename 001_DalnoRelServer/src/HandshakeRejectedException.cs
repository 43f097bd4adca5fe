namespace DalnoRel.Server;

/// <summary>
/// Thrown when the plugin/MCP handshake detects an incompatibility.
/// <see cref="Code"/> identifies the specific failure mode.
/// </summary>
internal sealed class HandshakeRejectedException : Exception
{
    /// <summary>
    /// Machine-readable failure identifier, kept apart from the human-readable message.
    /// </summary>
    public string Code { get; }

    public HandshakeRejectedException(string code, string message) : base(message)
    {
        Code = code;
    }
}
