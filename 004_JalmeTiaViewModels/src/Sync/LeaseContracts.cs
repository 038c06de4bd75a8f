/*
 * Contracts for record leases across registers. ILeasePort supplies this register's number, the
 * other registers, the clock, local lease calls, holder lookup, reachable peers and a Changed
 * event. Each ILeasePeer has a register number and a Send that takes the same arguments as Local.
 */
namespace JalmeTia.ViewModels.Sync;

public interface ILeasePeer
{
    int Register { get; }
    LeaseReplyInfo Send(string action, string recordKey, string user, DateTimeOffset since);
}

public interface ILeasePort
{
    int Me { get; }
    IReadOnlyList<int> OtherRegisters();
    DateTimeOffset Now();
    LeaseReplyInfo Local(string action, string recordKey, string user, DateTimeOffset since);
    void LocalFor(int register, string recordKey, string user, DateTimeOffset since);
    LeaseHolder? LocalHolder(string recordKey);
    IReadOnlyList<ILeasePeer> Reachable();
    event EventHandler Changed;
}

/// <summary>
/// The action argument of Send and Local is meant to take these lowercase strings, but both
/// signatures accept any string.
/// </summary>
public static class LeaseAction
{
    public const string Take = "take";
    public const string Keep = "keep";
    public const string Release = "release";
    public const string Break = "break";
}

public enum RestoreCase { ReplaceThisComputer, RollBackTheShop }

public enum StatusKind { Other, Role, Connection, Clock, Includes, RollBacks, Licence, Keys, Program }
