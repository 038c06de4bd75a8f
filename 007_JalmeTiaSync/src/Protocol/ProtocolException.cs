namespace JalmeTia.Sync.Protocol;

/// <summary>A message was not there to read, was not whole, or did not match the protocol — a connection we cannot trust and will not keep.</summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// Every failure to read a message surfaces as this one type, so callers drop the connection in
    /// a single place.
    /// </summary>
    public ProtocolException(string message) : base(message)
    {
    }

    public ProtocolException(string message, Exception inner) : base(message, inner)
    {
    }

    public ProtocolException()
    {
    }
}
