using System.Linq;
using JalmeTia.Core;
using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// One register's health: the role it plays, its own clock check, and - from the heartbeats
/// this register is hearing - how far its clock is from the other register's. The status
/// window and the status bar read their lines from here.
/// </summary>
public sealed class RegisterHealth
{
    private readonly IClockSyncCheck _clockSync;
    private readonly IPeerHeartbeats _peers;
    private readonly IClock _now;
    private readonly Func<int> _thisRegister;
    private readonly Func<IReadOnlyList<DuplicateJobClaim>> _duplicates;
    private readonly Func<int, bool>? _mayLead;
    private readonly Func<bool> _onlyRegister;
    private readonly Func<Action, Task> _background;
    private readonly Func<bool> _readOnly;
    private ClockSyncStatus? _clock;
    private MainRegisterTracker? _leader;

    public const string ReadOnlyRole = "This register is no longer active: it is not the main register, and never will be.";

    private readonly Lock _gate = new();

    public RegisterHealth(
        IClockSyncCheck clockSync,
        IPeerHeartbeats peers,
        IClock now,
        Func<int> thisRegister,
        Func<IReadOnlyList<DuplicateJobClaim>>? duplicates = null,
        Func<int, bool>? mayLead = null, Func<Action, Task>? background = null,
        Func<bool>? onlyRegister = null, Func<bool>? readOnly = null)
    {
        ArgumentNullException.ThrowIfNull(clockSync);
        ArgumentNullException.ThrowIfNull(peers);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(thisRegister);
        _clockSync = clockSync;
        _peers = peers;
        _now = now;
        _thisRegister = thisRegister;
        _duplicates = duplicates ?? (() => []);
        _mayLead = mayLead;
        _onlyRegister = onlyRegister ?? (() => false);
        _background = background ?? RegisterServices.OnThreadPool;
        _readOnly = readOnly ?? (() => false);
    }

    public IClockSyncCheck ClockSyncCheck => _clockSync;
    /// <summary>
    /// Each read hands the current heartbeats and time to the kept tracker, so the role can change
    /// between two reads even when nothing else in this class has changed.
    /// </summary>
    public RegisterRole Role => Leader.Observe(_peers.Latest, _now.Now);

    /// <summary>
    /// The tracker that decides which register is the main one, kept between looks at the
    /// heartbeats. Rebuilt if the register number or the listening start changes.
    /// </summary>
    public MainRegisterTracker Leader
    {
        get
        {
            // The register number is read outside the lock, so the delegate is never called while
            // the gate is held.
            var here = _thisRegister();
            lock (_gate)
            {
                // The tracker is kept only while both the register number and the listening start
                // match; if either has changed, a new one is built and the old tracker's state is
                // dropped.
                return _leader is { } l && l.ThisRegister == here && l.ListeningSince == _peers.ListeningSince ? l
                    : _leader = new MainRegisterTracker(here, _peers.ListeningSince, null, _mayLead, _onlyRegister);
            }
        }
    }
    /// <summary>Raised when the clock check finishes.</summary>
    public event EventHandler? Changed;
    public ClockSyncStatus? Clock => _clock;
    /// <summary>
    /// Everything this register hears from other registers. Empty until the first heartbeat has
    /// been heard.
    /// </summary>
    public IPeerHeartbeats Peers => _peers;
    /// <summary>
    /// Whether this is the shop's only register - then no other register's clock is expected.
    /// </summary>
    public bool OnlyRegister => _onlyRegister();
    /// <summary>The background context work is run in, passed down to workflows.</summary>
    public Func<Action, Task> Background => _background;

    /// <summary>
    /// Reads the clock right now, synchronously, keeps the result and raises <see cref="Changed"/>;
    /// <see cref="CheckClockAsync"/> does the same in the background.
    /// </summary>
    public ClockSyncStatus CheckClock()
    {
        // The clock check runs on whatever thread calls this; through CheckClockAsync that is the
        // background context, so Changed can be raised off the UI thread.
        var status = _clockSync.Check();
        // The result is kept before Changed is raised, so handlers that read Clock, ClockWarning
        // or the lines see the new status.
        _clock = status;
        Changed?.Invoke(this, EventArgs.Empty);
        return status;
    }

    /// <summary>Reads the clock in the background context and keeps it.</summary>
    public Task CheckClockAsync() => _background(() => CheckClock());

    /// <summary>The heartbeat heard most recently, or null if none has been heard yet.</summary>
    public PeerHeartbeat? LatestPeer => _peers.Latest.OrderByDescending(static h => h.HeardAt).FirstOrDefault();

    /// <summary>
    /// The clock check's own warning, or null when the check found nothing wrong or has not run.
    /// </summary>
    public string? ClockWarning => _clock?.Warning;

    public string? SkewWarning => ClockSkew.Warning(LatestPeer);

    // How recently the other register must have been heard for its clock difference to be
    // shown in the status bar.
    public static readonly TimeSpan SkewHeardWithin = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The status bar's one-line warning: the clock check's warning if there is one, otherwise
    /// the difference from the other register's clock if it was heard recently; empty when
    /// neither applies.
    /// </summary>
    public string StatusBarText
    {
        get
        {
            if (ClockWarning is { } clock) return clock;
            // A clock-check warning takes precedence over the skew. The skew is shown only when
            // the latest heartbeat is at most ten minutes old, measured against this register's
            // own clock; an older heartbeat leaves the bar empty.
            return LatestPeer is { } peer && _now.Now - peer.HeardAt <= SkewHeardWithin && SkewWarning is { } skew ? skew : string.Empty;
        }
    }

    public IReadOnlyList<StatusLine> Lines()
    {
        var role = Role;
        // The simulated mark goes on the role line only when this register is not the main one.
        var simulated = _peers.Simulated && !role.IsMain ? " (simulated)" : string.Empty;
        List<StatusLine> lines =
        [
            _readOnly()
                ? new StatusLine(ReadOnlyRole, true, StatusKind.Role, "No longer active")
                : new StatusLine(role.Describe() + simulated, false, StatusKind.Role, role.Brief() + simulated),
        ];
        lines.AddRange(ClockLines());
        // Each duplicate job claim becomes its own warning line after the clock lines; with no
        // claims source, none are added.
        lines.AddRange(_duplicates().Select(static d => new StatusLine(d.Describe(), true)));
        return lines;
    }

    /// <summary>
    /// What a row of the Clock panel says, narrowed to the value the table's column shows -
    /// the whole string is the tooltip.
    /// </summary>
    private static string ClockValue(string detail)
    {
        // For example, "The clock is correct." becomes "correct"; a detail without that opening
        // keeps its text, minus any trailing full stops.
        var d = detail.TrimEnd('.');
        return d.StartsWith("The clock is ", StringComparison.Ordinal) ? d["The clock is ".Length..] : d;
    }

    /// <summary>The Clock panel's rows: the check, its warning, the other register's clock.</summary>
    public IReadOnlyList<StatusLine> ClockLines()
    {
        List<StatusLine> lines = [_clock is { } c
            ? new StatusLine("Clock: " + c.Detail, false, StatusKind.Clock, ClockValue(c.Detail))
            : new StatusLine("Clock: not checked yet.", false, StatusKind.Clock, "not checked yet")];
        // The warning is a separate row, so the check's own detail row stays a plain, non-warning
        // row.
        if (ClockWarning is { } warning) lines.Add(new StatusLine(warning, true, StatusKind.Clock));
        if (LatestPeer is { } peer)
        {
            var mins = ClockSkew.Minutes(peer);
            var sim = _peers.Simulated ? " (simulated)" : string.Empty;
            // A skew warning replaces the agreement row; otherwise a difference of zero minutes
            // reads as agreeing, and 1 gives "minute" while 2 gives "minutes".
            lines.Add(SkewWarning is { } skew ? new StatusLine(skew, true, StatusKind.Clock)
                : mins == 0 ? new StatusLine($"Register {peer.Register}'s clock agrees with this register's{sim}.", false, StatusKind.Clock, $"agrees with Register {peer.Register}'s{sim}")
                : new StatusLine($"Register {peer.Register}'s clock is within {mins} minute{(mins == 1 ? "" : "s")} of this register's{sim}.", false, StatusKind.Clock, $"within {mins} minute{(mins == 1 ? "" : "s")} of Register {peer.Register}'s{sim}"));
        }
        else if (!OnlyRegister) lines.Add(new StatusLine("The other register's clock: not heard from yet.", false, StatusKind.Clock, "the other register's not heard from yet"));
        return lines;
    }
}
