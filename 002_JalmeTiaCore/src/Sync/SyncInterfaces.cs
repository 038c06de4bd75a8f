using JalmeTia.Core.Security;

namespace JalmeTia.Core.Sync;

/// <summary>What has been heard from the other registers.</summary>
public interface IPeerHeartbeats
{
    /// <summary>
    /// Heartbeats are only expected from this time on.
    /// </summary>
    DateTimeOffset ListeningSince { get; }

    IReadOnlyList<PeerHeartbeat> Latest { get; }

    /// <summary>
    /// Simulated is true when the heartbeats are not real ones.
    /// </summary>
    bool Simulated { get; }
}

/// <summary>Signs the flag that marks a restore, in an admin's name.</summary>
public interface IRestoreFlagSigner
{
    /// <summary>
    /// The admin named is the one the flag is signed for.
    /// </summary>
    SignedRestoreFlag Sign(RestoreFlag flag, Operator admin);
}

/// <summary>Says why a restore flag is refused, or nothing when it stands.</summary>
public interface IRestoreFlagVerifier
{
    /// <summary>
    /// Returns null when the flag stands; activeAdmin says whether an id is an active admin.
    /// </summary>
    string Refusal(SignedRestoreFlag flag, Func<string, bool> activeAdmin);
}

/// <summary>How much of the shop the sync has reached.</summary>
public interface ISyncProgress
{
    /// <summary>
    /// Coverage is worked out from the heartbeats heard up to the time given as now.
    /// </summary>
    ShopCoverage Coverage(IPeerHeartbeats heard, DateTimeOffset now);
}
