using System.Collections.Generic;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The transport between reachable devices.
/// </summary>
public interface ISyncLink
{
    /// The peers this end can reach.
    IReadOnlyList<ISyncPeer> Reachable();
}

/// <summary>
/// One named peer on the other end of a <see cref="ISyncLink"/>: the <i>hello</i> exchanged before any data moves, the entries past the
/// caller's counters, and admission requests.
/// </summary>
public interface ISyncPeer
{
    /// This device's register over the pairing.
    int Register { get; }

    /// The peer's version advert.
    VersionAdvert Hello();

    /// The entries after the caller's named counters, at most <paramref name="limit"/> of them.
    IReadOnlyList<LogEntry> EntriesAfter(IReadOnlyDictionary<int, long> theirHighWater, int limit, int theirGeneration);

    /// How many entries this end holds past the caller's named counters.
    long CountAfter(IReadOnlyDictionary<int, long> theirHighWater, int theirGeneration);

    /// Asks the peer to admit the requesting terminal and its operator.
    Admission Admit(AdmissionRequest request);
}
