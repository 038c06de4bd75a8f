using JalmeTia.Core.Sync;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Protocol;

namespace JalmeTia.Sync.Transport;

/// <summary>One register refused what another asked of it, in words the asker can show.</summary>
public sealed class PeerRefusalException : Exception
{
    public PeerRefusalException(string message) : base(message)
    {
    }

    public PeerRefusalException(string message, Exception inner) : base(message, inner)
    {
    }

    public PeerRefusalException()
    {
    }

    /// <summary>The kind of refusal, when it is one the asker can act on.</summary>
    public PeerRefusalReason? Reason { get; init; }

    /// <summary>The refusing register's own licence, carried with a refusal for want of one.</summary>
    public LicenceBody? Licence { get; init; }

    /// <summary>The signed entry behind the refusal, when there is one to show.</summary>
    public LogEntry? Proof { get; init; }
}
