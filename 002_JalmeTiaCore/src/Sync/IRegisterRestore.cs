/*
 * Defines the records and contracts a register uses to restore from a backup, join or start over,
 * and catch up with other registers. BackupInfo describes one backup and formats when it was
 * taken. RestoreHold records a restore or join in progress; it counts as joining when no backup is
 * attached. CatchUpProgress reports progress while CatchUpAsync runs and CatchUpResult is its
 * outcome. SyncWords turns event kinds into plain labels. IRegisterRestore extends IBackupChoice
 * with restore, rollback, catch-up and start-over operations and raises Changed; several of its
 * members have default bodies that implementers may keep.
 */
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Sync;

public sealed record BackupInfo
{
    public BackupInfo(string Id, DateTimeOffset TakenAt, int Register, long Entries,
        IReadOnlyDictionary<int, long> Point)
    {
        this.Id = Id;
        this.TakenAt = TakenAt;
        this.Register = Register;
        this.Entries = Entries;
        this.Point = Point;
    }

    public string Id { get; init; }

    public DateTimeOffset TakenAt { get; init; }

    public int Register { get; init; }

    public long Entries { get; init; }

    public IReadOnlyDictionary<int, long> Point { get; init; }

    /// <summary>
    /// Invariant culture keeps the month abbreviation the same on any machine locale; Name below
    /// uses the same format without the year.
    /// </summary>
    public string When =>
        TakenAt.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ", " + ShopCoverage.Time(TakenAt);

    public string Name =>
        "the backup of " + TakenAt.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture) + ", " + ShopCoverage.Time(TakenAt);
}

public sealed record RestoreHold
{
    public RestoreHold(DateTimeOffset Since, BackupInfo Backup)
    {
        this.Since = Since;
        this.Backup = Backup;
        // The key starts empty, so PairingCode returns an empty string until a key is supplied
        // through init.
        PublicKey = string.Empty;
    }

    public DateTimeOffset Since { get; init; }

    public BackupInfo Backup { get; init; }

    /// <summary>
    /// Null in two cases: when ReplacesNone is set, or when Backup is null (a join); otherwise it
    /// is the register number the backup was taken from.
    /// </summary>
    public int? Replaces => ReplacesNone ? null : Backup?.Register;

    public bool ReplacesNone { get; init; }

    public bool Joining => Backup is null;

    public string PublicKey { get; init; }

    public int? NewNumber { get; init; }

    public int? AnswerLostFrom { get; init; }

    /// <summary>
    /// An empty key short-circuits to an empty code, so no RegisterIdentity is built.
    /// </summary>
    public string PairingCode =>
        PublicKey.Length is 0 ? string.Empty : new RegisterIdentity(1, PublicKey).PairingCode;
}

public sealed record CatchUpProgress
{
    public CatchUpProgress(int From, long Received, long Waiting)
    {
        this.From = From;
        this.Received = Received;
        this.Waiting = Waiting;
        // Kinds defaults to an empty array, so it is never null unless a caller sets it that way.
        Kinds = Array.Empty<string>();
    }

    public int From { get; init; }

    public long Received { get; init; }

    public long Waiting { get; init; }

    public IReadOnlyList<string> Kinds { get; init; }

    public string Describe() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Catching up from Register {From}… {Math.Max(0L, Waiting - Received):N0} {(Waiting - Received is 1 ? "sale or change" : "sales and changes")}");

    /// <summary>
    /// Integer division truncates: Received 3 of Waiting 8 gives 300 / 8 = 37. A Waiting of zero or
    /// less reads as 100.
    /// </summary>
    public int Percent => Waiting > 0L ? (int)Math.Clamp(Received * 100L / Waiting, 0L, 100L) : 100;

    /// <summary>
    /// The total is the larger of the two values, so the count never exceeds it: 12 received with
    /// 10 waiting shows "12 of 12".
    /// </summary>
    public string Count => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Math.Min(Received, Math.Max(Received, Waiting)):N0} of {Math.Max(Received, Waiting):N0} sales and changes");
}

public static class SyncWords
{
    /// <summary>
    /// Unknown kinds are skipped and repeated labels kept once, in first-seen order. For example,
    /// sale.completed, check.issued, sale.voided and dealer.saved give "sales, checks and vendors",
    /// with no comma before "and".
    /// </summary>
    public static string Describe(IEnumerable<string> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        var labels = new List<string>();
        foreach (var kind in kinds)
        {
            var label = Word(kind);
            if (label is not null && !labels.Contains(label, StringComparer.Ordinal))
            {
                labels.Add(label);
            }
        }

        return labels.Count switch
        {
            0 => string.Empty,
            1 => labels[0],
            _ => string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[labels.Count - 1],
        };
    }

    /// <summary>
    /// Several kinds share one label. Any kind not listed returns null, which Describe drops.
    /// </summary>
    public static string? Word(string kind) => kind switch
    {
        "sale.completed" or "sale.corrected" or "sale.voided" => "sales",
        "dealer.saved" => "vendors",
        "customer.saved" => "customers",
        "item-type.saved" => "item types",
        "dealer-sale.saved" => "vendor sales",
        "settings-section.saved" => "settings",
        "user.saved" => "users",
        "booth.saved" => "booths",
        "dealer-account.posted" => "vendor accounts",
        "stored-value.adjusted" => "gift cards and store credit",
        "layaway.opened" or "layaway.paid" or "layaway.cancelled" => "layaways",
        "check.issued" or "check.voided" or "check.reprinted" => "checks",
        "z-report.taken" or "drawer.counted" or "end-of-day.taken" => "daily closes",
        "register.saved" => "the register list",
        _ => null,
    };
}

public sealed record CatchUpResult
{
    public CatchUpResult(bool CaughtUp, int? From, string Message)
    {
        this.CaughtUp = CaughtUp;
        this.From = From;
        this.Message = Message;
    }

    public bool CaughtUp { get; init; }

    public int? From { get; init; }

    public string Message { get; init; }
}

public interface IBackupChoice
{
    string BackupsWhere { get; }

    IReadOnlyList<BackupInfo> Backups();

    BackupInfo BackUpNow();

    /// <summary>
    /// By default every backup reports the same location, BackupsWhere.
    /// </summary>
    string Where(BackupInfo backup) => BackupsWhere;

    bool CanBackUpNow => true;
}

public interface IRegisterRestore : IBackupChoice
{
    /// <summary>
    /// The defaults report no registers gone from the site, no removal and no fork, so an
    /// implementer that lacks these concepts need not override them.
    /// </summary>
    IReadOnlySet<int> GoneOnSite => new HashSet<int>();

    RegisterRemoval? OutOfUse => null;

    string? Forked => null;

    void ReplaceThisComputer(BackupInfo backup, Operator admin);

    RestoreHold? Hold { get; }

    IReadOnlyList<int> OtherRegisters { get; }

    string PairingCode { get; }

    string Label(int register);

    bool Knows(int register);

    Task<CatchUpResult> CatchUpAsync(IProgress<CatchUpProgress>? progress = null);

    string ProceedAlone(Operator admin, long? lastCheck, int highestElsewhere = 0, Action<RegisterEvent>? report = null, RestoreHold? seen = null);

    string AbandonJoin(StartOverWay way = StartOverWay.Choices);

    string StartOverAsNewRegister(Operator admin, StartOverWay way = StartOverWay.Choices);

    string SetDataAside(Operator admin);

    RollbackPreview PreviewRollBack(BackupInfo backup);

    RollbackOutcome RollBackShop(BackupInfo backup, Operator admin);

    PendingRestore? Pending { get; }

    string LastRefusal { get; }

    RollbackOutcome TryFollow(bool counterIdle);

    GenerationState State { get; }

    IReadOnlyList<ReportDocument> ArchiveReports(DateTimeOffset printedAt, string printedOn);

    event EventHandler Changed;
}
