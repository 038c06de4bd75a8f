using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.InMemory;

/// <summary>A stand-in for a register's restore and recovery, for tests: it records what was asked of it.</summary>
public sealed class FakeRegisterRestore(IEnumerable<BackupInfo> backups) : IRegisterRestore, IBackupChoice
{
    /// <summary>
    /// The list is copied, so backups added by BackUpNow never reach the sequence the caller passed
    /// in.
    /// </summary>
    private readonly List<BackupInfo> _backups = [.. backups];
    /// <summary>What each pass reported, in order.</summary>
    public List<CatchUpProgress> Progress { get; } = [];
    /// <summary>What an attempt finds out. Null means nobody answered: the attempt never finishes.</summary>
    public CatchUpResult? Answer { get; set; }
    /// <summary>What was replaced with, in order.</summary>
    public List<BackupInfo> Replaced { get; } = [];
    /// <summary>What each deliberate go-on-alone was measured against, in order: the last check this computer had received, or null when it had never joined one.</summary>
    public List<long?> WentAlone { get; } = [];
    /// <summary>Who started over as a new register, by name, as far as this screen knows.</summary>
    public List<string> StartedOver { get; } = [];
    public bool Removed { get; set; }
    /// <summary>The way each start-over was done, in order: the whole-file cleanup or the set-aside one.</summary>
    public List<StartOverWay> Ways { get; } = [];
    /// <summary>Which register was taken out of use, said the way the screen says it.</summary>
    public RegisterRemoval? OutOfUse { get; set; }
    public string StartOverAsNewRegister(Operator admin, StartOverWay way = StartOverWay.Choices)
    {
        ArgumentNullException.ThrowIfNull(admin);
        // Starting over is allowed when Removed is set, or when an out-of-use register is named
        // and a hold exists that is not a join; every other case throws before anything is
        // recorded.
        if (!Removed && (Hold is not { Joining: false } || OutOfUse is null))
        {
            throw new InvalidOperationException(
                "This register is active: starting over as a new register is for a register that was taken out of use.");
        }
        // The name and the way are recorded only after the check passes, so a refused start-over
        // leaves both lists unchanged.
        StartedOver.Add(admin.Name);
        Ways.Add(way);
        var result = "This computer was started over as a new register by " + admin.Name
            + ": at the next start its data is set aside and the setup begins again.";
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }
    /// <summary>Whose data was set aside, by name.</summary>
    public List<string> SetAside { get; } = [];
    /// <summary>Whether this computer was never activated on the site.</summary>
    public bool NeverActivated { get; set; }
    public string SetDataAside(Operator admin)
    {
        ArgumentNullException.ThrowIfNull(admin);
        if (!NeverActivated)
        {
            throw new InvalidOperationException(
                "This register was activated on GALBERIX's site: it is activated again there (Alt-A), not set aside.");
        }
        SetAside.Add(admin.Name);
        Changed?.Invoke(this, EventArgs.Empty);
        return "This computer's data was set aside by " + admin.Name + ": at the next start the setup begins again.";
    }
    public string? Code { get; set; } = "K7Q2-9MXA-4RTB";
    /// <summary>
    /// The code is shown only while a hold exists; with no hold there is nothing to pair, so this
    /// is null even though Code keeps its value.
    /// </summary>
    public string? PairingCode => Hold is null ? null : Code;
    /// <summary>What each other register is called on the shop's list.</summary>
    public Dictionary<int, string?> Names { get; } = [];
    /// <summary>How a register this one knows by its number is named — the name is what a person recognises.</summary>
    public string Label(int register) =>
        Names.TryGetValue(register, out var name) ? $"Register {register} ({name})" : $"Register {register}";
    /// <summary>The registers this test's account has reports or notes of — itself among them until asked otherwise.</summary>
    public HashSet<int> Known { get; set; } = [1, 2];
    /// <summary>Whether an entry is on a register this one has reports or notes of.</summary>
    public bool Knows(int register) => Known.Contains(register);
    public event EventHandler? Changed;
    public RestoreHold? Hold { get; set; }
    public IReadOnlyList<int> OtherRegisters { get; set; } = [2];
    /// <summary>Which of those the screen knows physically went through the shop this month.</summary>
    public IReadOnlySet<int> GoneOnSite { get; set; } = new HashSet<int>();
    /// <summary>The number the go-on-alone would take: one higher than the highest register on the other computer.</summary>
    public int AloneNumber { get; set; } = 3;
    /// <summary>How many joins on this register were started over.</summary>
    public int Abandoned { get; private set; }
    public string BackupsWhere => @"C:\GALBERIX-Mall-Manager\backups";
    /// <summary>
    /// Newest first. The order is computed on each call, so backups added later appear at the top.
    /// </summary>
    public IReadOnlyList<BackupInfo> Backups() => [.. _backups.OrderByDescending(b => b.TakenAt)];
    public BackupInfo BackUpNow()
    {
        var lastOne = _backups.MaxBy(b => b.TakenAt);
        // Each new backup is one hour after the latest one, so it always sorts first in Backups();
        // with no backups the hour is added to the current time.
        var taken = (lastOne?.TakenAt ?? DateTimeOffset.Now).AddHours(1);
        var marker = (Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
        // The new backup takes the register and point of the latest one and counts 12 more entries
        // than it. With no backups it is register 1 with 12 entries and an empty point.
        var result = new BackupInfo(marker, taken, lastOne?.Register ?? 1, (lastOne?.Entries ?? 0) + 12, lastOne?.Point ?? new Dictionary<int, long>());
        _backups.Add(result);
        return result;
    }
    public void ReplaceThisComputer(BackupInfo backup, Operator admin)
    {
        Replaced.Add(backup);
        // The hold runs out one day after the backup was taken, whatever the current time is.
        Hold = new RestoreHold(backup.TakenAt.AddDays(1), backup);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>How many attempts were made.</summary>
    public int Tries { get; private set; }
    /// <summary>What an attempt waits for first, if anything.</summary>
    public Task? Wait { get; set; }
    public async Task<CatchUpResult> CatchUpAsync(IProgress<CatchUpProgress>? progress = null)
    {
        Tries++;
        // Every recorded step is reported before any wait, so a test sees the progress even when
        // the attempt then blocks.
        foreach (var step in Progress)
        {
            progress?.Report(step);
        }
        if (Wait is not null)
        {
            await Wait;
        }
        // Answer is read after the wait, so a test can set it while the attempt is still waiting.
        var answer = Answer;
        if (answer is null)
        {
            // The TaskCompletionSource is never completed, so this await never returns; this
            // models a register that never answered.
            return await new TaskCompletionSource<CatchUpResult>().Task;
        }
        if (answer.CaughtUp)
        {
            // Only a caught-up answer clears the hold; any other answer leaves the computer still
            // on hold.
            Hold = null;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return answer;
    }
    public string ProceedAlone(Operator admin, long? lastCheck, int highestElsewhere = 0,
        Action<JalmeTia.Core.Site.RegisterEvent>? report = null, RestoreHold? seen = null)
    {
        // The hold has moved when it was cleared, or was replaced by one with another number,
        // since the caller looked. Then nothing is recorded and the state is not touched.
        if (seen is not null && (Hold is null || Hold.NewNumber != seen.NewNumber))
        {
            if (Hold?.NewNumber is int number)
            {
                throw new HoldMovedException(
                    $"Another register came on and added this computer as Register {number} while this was being asked, so it has not gone on alone: nothing was changed.");
            }
            throw new HoldMovedException(
                "This computer caught up while this was being asked: it did not go on alone, and nothing was changed.");
        }
        WentAlone.Add(lastCheck);
        // With no hold, the message says Register 1 was replaced.
        var replaced = Hold?.Replaces ?? 1;
        Hold = null;
        Changed?.Invoke(this, EventArgs.Empty);
        // The number below AloneNumber is shown as the highest number in the data. With the
        // default 3, this reads "took Register 3 … the highest number … was 2".
        return $"This computer took Register {AloneNumber} itself, with no other register to ask - the highest number in its data was {AloneNumber - 1} - on {admin.Name}'s word, replacing Register {replaced}: Register {replaced} taken out of use.";
    }
    public string AbandonJoin(StartOverWay way = StartOverWay.Choices)
    {
        if (Hold is not { Joining: true })
        {
            throw new InvalidOperationException("Only a new computer joining the shop starts its join over.");
        }
        Abandoned++;
        Ways.Add(way);
        // The code is read before the hold is cleared; afterwards PairingCode would be null and
        // the message would name no code.
        var code = PairingCode;
        Hold = null;
        Changed?.Invoke(this, EventArgs.Empty);
        return "This computer's join was started over: the code " + code + " is thrown away. The program closes and opens again on the setup's choices; choose Join for a new code.";
    }
    public RollbackPreview Preview { get; set; } = RollbackPreview.Nothing;
    public List<BackupInfo> RolledBack { get; } = [];
    /// <summary>An offer found at the shop, awaiting this register's next check.</summary>
    public PendingRestore? Pending { get; set; }
    /// <summary>Why the last giving-effect refused, if it did.</summary>
    public string? LastRefusal { get; set; }
    /// <summary>This register's position — a test sets it directly, as a reseed from another computer would.</summary>
    public GenerationState State { get; set; } = new(1, Array.Empty<string>(), 0);
    /// <summary>What the screen's print opens onto.</summary>
    public List<ReportDocument> Archives { get; } = [];
    public RollbackPreview PreviewRollBack(BackupInfo backup) => Preview;
    public RollbackOutcome RollBackShop(BackupInfo backup, Operator admin)
    {
        RolledBack.Add(backup);
        // Each rollback moves the generation up by one, e.g. from 1 to 2.
        State = State with { Generation = State.Generation + 1 };
        Changed?.Invoke(this, EventArgs.Empty);
        return new RollbackOutcome(State.Generation, Preview,
            @"C:\GALBERIX-Mall-Manager\archive\register1-generation-1.db", "Register 1 restored the shop to " + backup.Name + ".");
    }
    public RollbackOutcome? TryFollow(bool counterIdle)
    {
        // Nothing is applied unless an offer is pending and the counter is idle. The offer is kept
        // for a later idle check.
        if (Pending is not { } folded || !counterIdle)
        {
            return null;
        }
        Pending = null;
        // The generation comes from the flag instead of being incremented, so this follows the
        // issuing register's count exactly.
        State = State with { Generation = folded.Flag.Flag.Generation };
        Changed?.Invoke(this, EventArgs.Empty);
        return new RollbackOutcome(State.Generation, Preview,
            @"C:\GALBERIX-Mall-Manager\archive\register2-generation-1.db", $"Register {folded.Flag.Flag.IssuedBy} restored the shop to {folded.Flag.Flag.Backup.Name}.");
    }
    public IReadOnlyList<ReportDocument> ArchiveReports(DateTimeOffset printedAt, string printedOn) => Archives;
    public void Raise() => Changed?.Invoke(this, EventArgs.Empty);
    public static FakeRegisterRestore WithSampleBackups(DateTimeOffset latest, int register = 1)
    {
        var point = new Dictionary<int, long> { [1] = 5120, [2] = 3310 };
        // Four backups, one day apart, newest at `latest`. Each marker is 64 copies of one letter
        // (a through d). The entry counts are 8430, 8310, 8190 and 8070, and all four share one
        // point.
        return new([.. Enumerable.Range(0, 4).Select(i =>
            new BackupInfo(new string((char)('a' + i), 64), latest.AddDays(-i), register, 8430 - i * 120, point))]);
    }
}
