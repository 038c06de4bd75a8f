using JalmeTia.Core.Security;
using JalmeTia.Sync;
using JalmeTia.Sync.Protocol;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// The edit leases over this register's network link: the link's book holds the leases as this
/// register knows them, and the registers the link reaches are asked over it.
/// </summary>
public sealed class LinkLeasePort(NetworkSyncLink link, Func<int> me, Func<RegisterList> registers, Func<DateTimeOffset> now)
    : ILeasePort
{
    public int Me => me();

    public IReadOnlyList<int> OtherRegisters() => [.. registers().InUse.Select(r => r.Station).Where(s => s != Me)];

    public DateTimeOffset Now() => now();

    public LeaseReplyInfo Local(string action, string recordKey, string user, DateTimeOffset since) =>
        Info(link.Leases.Apply(action, recordKey, user, Me, since, now()), since);

    public void LocalFor(int register, string recordKey, string user, DateTimeOffset since) =>
        link.Leases.Apply(LeaseAction.Take, recordKey, user, register, since, now());

    public LeaseHolder? LocalHolder(string recordKey) =>
        link.Leases.HolderOf(recordKey, now()) is { } held ? new LeaseHolder(held.Register, held.User, held.Since) : null;

    public IReadOnlyList<ILeasePeer> Reachable() => [.. link.Reachable().OfType<RemotePeer>().Select(p => new Peer(p))];

    public event EventHandler Changed
    {
        add => link.Leases.Changed += value;
        remove => link.Leases.Changed -= value;
    }

    /// <summary>A register's answer as the screens read it; an older register that does not say since when the
    /// record is held is taken to hold it since it was asked.</summary>
    private static LeaseReplyInfo Info(LeaseReply reply, DateTimeOffset since) =>
        new(reply.Granted, reply.HeldOn is { } on ? new LeaseHolder(on, reply.HeldBy ?? string.Empty, reply.HeldSince ?? since) : null);

    /// <summary>Another register, asked over the link.</summary>
    private sealed class Peer(RemotePeer peer) : ILeasePeer
    {
        public int Register => peer.Register;

        public LeaseReplyInfo Send(string action, string recordKey, string user, DateTimeOffset since) =>
            Info(peer.Lease(action, recordKey, user, since), since);
    }
}
