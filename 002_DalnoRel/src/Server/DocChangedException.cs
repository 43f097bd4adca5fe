namespace DalnoRel.Server;

/// <summary>Thrown when the document changes during an operation.</summary>
internal sealed class DocChangedException : Exception
{
    /// <summary>
    /// The phase text is put straight into the message, for example "Document changed during
    /// apply".
    /// </summary>
    public DocChangedException(string phase) : base($"Document changed during {phase}")
    {
    }
}
