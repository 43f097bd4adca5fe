using System;

namespace DalnoRel.Server.Ops;

/// <summary>Construction-plane operation failure with a stable wire code.</summary>
internal sealed class CplaneOpException : Exception
{
    /// <summary>
    /// Code carries the wire error code and Message the readable text.
    /// </summary>
    public CplaneOpException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
