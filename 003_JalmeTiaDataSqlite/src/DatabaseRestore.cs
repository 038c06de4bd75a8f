using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A register's restore and recovery over its own file: taking a backup's data to replace a
/// register, rolling the shop back to a backup and following another register's roll-back,
/// catching up from the other registers while held, going on alone, and starting over.
/// A roll-back begins the shop's next generation: the entries past the backup's point are set
/// aside in the generation's archive, never deleted, and the file is swapped for the one rebuilt
/// from what stays.
/// </summary>
public sealed class DatabaseRestore : IRegisterRestore
{
    /// <summary>The local setting holding a roll-back flag received and not yet followed.</summary>
    public const string PendingSetting = "restore-pending";

    /// <summary>The local setting holding the fresh start this computer asked the site for.</summary>
    public const string FreshStartSetting = "fresh-start";

    private readonly PosDatabase _db;
    private readonly IBackupCatalog _backups;
    private readonly ISyncLink _link;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string> _renewKey;
    private readonly IRestoreFlagSigner _signer;
    private readonly IRestoreFlagVerifier _verifier;
    private readonly Action<string>? _record;
    private readonly Func<string> _ownKey;
    private readonly Func<string, AdminApprovalSigner?>? _approvals;
    private readonly Func<IReadOnlySet<int>>? _gone;

    /// <param name="renewKey">Gives this computer a new signing key and says its public key.</param>
    /// <param name="ownKey">This computer's public key now.</param>
    /// <param name="approvals">Opens an admin's approval key, for the records a register writes going on alone.</param>
    /// <param name="gone">The registers the site says are gone.</param>
    public DatabaseRestore(PosDatabase db, IBackupCatalog backups, ISyncLink link, Func<DateTimeOffset> now,
        Func<string> renewKey, IRestoreFlagSigner signer, IRestoreFlagVerifier verifier, Action<string>? record,
        Func<string> ownKey, Func<string, AdminApprovalSigner?>? approvals = null, Func<IReadOnlySet<int>>? gone = null)
    {
        _db = db;
        _backups = backups;
        _link = link;
        _now = now;
        _renewKey = renewKey;
        _signer = signer;
        _verifier = verifier;
        _record = record;
        _ownKey = ownKey;
        _approvals = approvals;
        _gone = gone;
    }

    public event EventHandler? Changed;

    /// <summary>The file this restore works on.</summary>
    public PosDatabase Database => _db;

    /// <summary>Whether the counter is free for a roll-back to be followed there.</summary>
    public Func<bool>? CounterIdle { get; set; }

    /// <summary>Asks the counter to follow a roll-back that arrived.</summary>
    public Action? FollowAtCounter { get; set; }

    /// <summary>Whether another register of the shop can be reached now.</summary>
    public bool OthersReachable => _link.Reachable().Count > 0;

    public RestoreHold? Hold => _db.Hold;

    public IReadOnlySet<int> GoneOnSite => _gone?.Invoke() ?? new HashSet<int>();

    public RegisterRemoval? OutOfUse => _db.Removal();

    /// <summary>Why this register and another went different ways, when a pull found it.</summary>
    public string? Forked { get; private set; }

    /// <summary>Why the last roll-back flag was not followed.</summary>
    public string LastRefusal { get; private set; } = string.Empty;

    public IReadOnlyList<int> OtherRegisters =>
        [.. _db.Registers().InUse.Select(r => r.Station).Where(s => s != _db.Station)];

    /// <summary>
    /// The code another register is given to add this computer; empty when it is not held. A hold
    /// that names no key yet is given this computer's own.
    /// </summary>
    public string PairingCode => Hold switch
    {
        null => string.Empty,
        { PublicKey.Length: > 0 } hold => hold.PairingCode,
        _ => _db.NameHoldKey(_ownKey(), replace: false) is { Length: > 0 } key ? new RegisterIdentity(1, key).PairingCode : string.Empty,
    };

    public string Label(int register) => _db.Registers().Label(register);

    public bool Knows(int register) => _db.Registers().Knows(register);

    public string BackupsWhere => FirstRunBackups.BesideDatabase(_db.Path);

    public IReadOnlyList<BackupInfo> Backups() => _backups.List();

    public BackupInfo BackUpNow() =>
        new FolderBackupCatalog(BackupsWhere).TakeNow(_db, _now())
        ?? throw new IOException("The backup just taken could not be read back from " + BackupsWhere + ".");

    public string Where(BackupInfo backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        return _backups.Source(backup.Id) ?? BackupsWhere;
    }

    public PendingRestore? Pending =>
        PendingFlag() is { } pending ? new PendingRestore(PayloadJson.Read<SignedRestoreFlag>(pending.Entry.Payload), pending.ReceivedAt) : null;

    public GenerationState State
    {
        get
        {
            var generation = _db.Generation;
            var archives = RollbackArchive.Beside(_db.Path);
            var lines = new List<string>();
            if (generation > 1 && _db.GenerationFlag(generation) is { } flag)
            {
                var raised = PayloadJson.Read<SignedRestoreFlag>(flag.Payload).Flag;
                lines.Add($"The shop was rolled back to {raised.Backup.Name} by {raised.AdminName} on Register {raised.IssuedBy.ToString(CultureInfo.InvariantCulture)} ({ShopCoverage.When(raised.IssuedAt, _now())}).");
            }
            else
                lines.Add("This shop has not been rolled back.");
            var setAside = archives.Sum(a => a.Entries().Count);
            if (setAside > 0)
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"{setAside} entries are set aside by roll-backs: F11, Reports, \"Set aside by a roll-back\" lists them."));
            if (Pending is { } pending) lines.Add(pending.Waiting);
            return new GenerationState(generation, lines, archives.Sum(a => a.RefusedCount));
        }
    }

    public IReadOnlyList<ReportDocument> ArchiveReports(DateTimeOffset printedAt, string printedOn) =>
        [.. RollbackArchive.Beside(_db.Path).Where(a => a.Exists).Select(a => a.Report(printedAt, printedOn))];

    public async Task<CatchUpResult> CatchUpAsync(IProgress<CatchUpProgress>? progress = null)
    {
        return await Task.Run(() =>
        {
            var peers = _link.Reachable();
            if (peers.Count == 0)
                return new CatchUpResult(false, null, "No other register of the shop can be reached just now: turn one on, then try again (F5).");
            string? refused = null;
            foreach (var peer in peers)
            {
                // A computer without its number yet asks to be added, and takes the number it is given.
                if (Hold is { NewNumber: null } waiting && Admit(peer, waiting) is { } why)
                {
                    refused = why;
                    continue;
                }
                if (peer.Register == _db.Station) continue;
                var pulled = new RegisterSync(_db, _now).PullFrom(peer,
                    p => progress?.Report(new CatchUpProgress(p.From, p.Received, p.Waiting) { Kinds = p.Kinds }), int.MaxValue);
                Forked = pulled.RefusedForGood.FirstOrDefault(r => r.Entry.Kind is EntryKinds.ShopRestored or EntryKinds.RestoreFollowed)?.Why ?? Forked;
                if (pulled.RestoreFlag is { } flag) Received(flag);
                if (!pulled.CaughtUp) continue;
                var settled = _db.SettleHold();
                Changed?.Invoke(this, EventArgs.Empty);
                return new CatchUpResult(true, peer.Register, settled.What == PosDatabase.HoldSettlement.Ended
                    ? $"Caught up from {Label(peer.Register)}: this computer is Register {_db.Station.ToString(CultureInfo.InvariantCulture)} and sells."
                    : $"Caught up from {Label(peer.Register)}.");
            }
            return new CatchUpResult(false, null, refused ?? "Not caught up yet: the other registers have more to send. Try again (F5).");
        }).ConfigureAwait(false);
    }

    /// <summary>Asks a register to add this computer and takes the number it gives; why not, or null once it has one.</summary>
    private string? Admit(ISyncPeer peer, RestoreHold hold)
    {
        var key = hold.PublicKey.Length > 0 ? hold.PublicKey : _db.NameHoldKey(_ownKey(), replace: false);
        var registers = new SqliteRegisterListRepository(_db);
        try
        {
            registers.TakeAdmittedNumber(key, peer.Admit(new AdmissionRequest(key, hold.Replaces)));
            Changed?.Invoke(this, EventArgs.Empty);
            return null;
        }
        catch (Exception lost) when (lost is AdmissionNotTakenException or IOException)
        {
            // Asked, and the answer did not arrive or was not taken here: that register may have added this computer.
            registers.NoteAnswerLost(peer.Register);
            return lost.Message;
        }
        catch (InvalidOperationException notYet)
        {
            return notYet.Message;
        }
    }

    public string ProceedAlone(Operator admin, long? lastCheck, int highestElsewhere = 0, Action<RegisterEvent>? report = null,
        RestoreHold? seen = null)
    {
        ArgumentNullException.ThrowIfNull(admin);
        using var approval = _approvals?.Invoke(admin.Id);
        var at = _now();
        var went = new SqliteRegisterListRepository(_db).GoOnAlone(seen, _db.StationName, admin.Name, at, lastCheck,
            approval is null ? null : new AdminChange(approval), highestElsewhere);
        if (went.Admission is { } admission)
        {
            if (admission.Retired is { } retired) report?.Invoke(RegisterEvent.Retired(retired, _db.Station, admin.Name, at));
            report?.Invoke(RegisterEvent.Admitted(admission.Admitted, admission.Retired, _db.Station, admin.Name, at));
        }
        Changed?.Invoke(this, EventArgs.Empty);
        var said = went.Admission?.Describe(went.HighestSeen)
            ?? (went.Number is { } number
                ? $"This computer goes on as Register {number.ToString(CultureInfo.InvariantCulture)}, the number it was given."
                : "This computer was not held: nothing was changed.");
        _record?.Invoke(said);
        return said;
    }

    public string AbandonJoin(StartOverWay way = StartOverWay.Choices)
    {
        if (Hold is not { Joining: true })
            throw new InvalidOperationException("Only a new computer joining the shop starts its join over.");
        var code = PairingCode;
        ShopSetup.MarkStartOver(_db.Path, _now(), way);
        Changed?.Invoke(this, EventArgs.Empty);
        return "This computer's join was started over: the code " + code + " is thrown away. The program closes and opens again on the setup's choices; choose Join for a new code.";
    }

    public string StartOverAsNewRegister(Operator admin, StartOverWay way = StartOverWay.Choices)
    {
        ArgumentNullException.ThrowIfNull(admin);
        if (OutOfUse is null)
            throw new InvalidOperationException("This register is active: starting over as a new register is for a register that was taken out of use.");
        ShopSetup.MarkStartOver(_db.Path, _now(), way);
        var said = "This computer was started over as a new register by " + admin.Name + ": at the next start its data is set aside and the setup begins again.";
        _record?.Invoke(said);
        Changed?.Invoke(this, EventArgs.Empty);
        return said;
    }

    public string SetDataAside(Operator admin)
    {
        ArgumentNullException.ThrowIfNull(admin);
        if (ShopSetup.ActivationOf(_db) is not null)
            throw new InvalidOperationException("This register was activated on GALBERIX's site: it is activated again there (Alt-A), not set aside.");
        ShopSetup.MarkStartOver(_db.Path, _now(), StartOverWay.Choices);
        var said = "This computer's data was set aside by " + admin.Name + ": at the next start the setup begins again.";
        _record?.Invoke(said);
        Changed?.Invoke(this, EventArgs.Empty);
        return said;
    }

    public void ReplaceThisComputer(BackupInfo backup, Operator admin)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(admin);
        var file = _backups.Fetch(backup.Id) ?? throw new InvalidOperationException(backup.Name + " cannot be found where the backups are kept.");
        var staging = _db.Path + ".replace";
        DeleteScratch(staging);
        BuildReplacement(file, staging, backup, _now(), _now);
        using (var next = PosDatabase.Open(staging, backup.Register, _now))
            ShopSetup.CarryIdentity(_db, next);
        Swap(staging, "replaced");
        // The restored computer is a new register: it asks to be added under a key of its own.
        _db.NameHoldKey(_renewKey(), replace: true);
        _record?.Invoke($"{backup.Name} replaced this computer's data, on {admin.Name}'s word: it waits to be added in place of Register {backup.Register.ToString(CultureInfo.InvariantCulture)}.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Restores a backup onto a new computer waiting to join the shop: it becomes the backup's
    /// register's replacement, or a new register beside it when <paramref name="replacesNone"/>,
    /// and catches up before it sells.
    /// </summary>
    /// <param name="key">The company's data key that opened the backup, or null when it is not at hand.</param>
    public string RestoreOntoJoin(BackupInfo backup, string file, byte[]? key, bool replacesNone, IKeyWrapper wrapper)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(wrapper);
        if (Hold is not { Joining: true })
            throw new InvalidOperationException("Only a new computer joining the shop is restored onto from a backup here.");
        var staging = _db.Path + ".restore";
        DeleteScratch(staging);
        BuildReplacement(file, staging, backup, _now(), _now);
        using (var next = PosDatabase.Open(staging, backup.Register, _now))
        {
            ShopSetup.CarryIdentity(_db, next);
            next.BeginHold(next.Hold! with { PublicKey = _ownKey(), ReplacesNone = replacesNone });
            var keys = new SqliteCompanyDataKeyStore(next);
            if (key is not null) new CompanyKeyring(wrapper, keys).ImportCompanyDataKey(key);
            else CompanyKeyring.MarkRestoredFromElsewhere(keys);
        }
        Swap(staging, "joining");
        Changed?.Invoke(this, EventArgs.Empty);
        var said = $"{Capital(backup.Name)} was restored onto this computer: "
            + (replacesNone
                ? $"it becomes a new register beside Register {backup.Register.ToString(CultureInfo.InvariantCulture)}."
                : $"it replaces Register {backup.Register.ToString(CultureInfo.InvariantCulture)}, which is taken out of use.")
            + " It catches up from the other registers before it sells.";
        _record?.Invoke(said);
        return said;
    }

    /// <summary>The fresh start this computer asked the site for and keeps, if any.</summary>
    public FreshStartKept? FreshStartKept =>
        _db.LocalSetting(FreshStartSetting) is { } json ? PayloadJson.Read<FreshStartKept>(json) : null;

    /// <summary>Keeps a fresh start the site was asked for, so it survives the wait being closed.</summary>
    public void KeepFreshStart(FreshStartAsked asked)
    {
        ArgumentNullException.ThrowIfNull(asked);
        SaveFreshStart(new FreshStartKept(asked, _now(), false));
    }

    /// <summary>Marks the kept fresh start as stopped: later looks ask the site to cancel it.</summary>
    public void StopFreshStart()
    {
        if (FreshStartKept is { } kept) SaveFreshStart(kept with { Stopped = true });
    }

    /// <summary>Waits on the kept fresh start again.</summary>
    public void ResumeFreshStart()
    {
        if (FreshStartKept is { } kept) SaveFreshStart(kept with { Stopped = false });
    }

    /// <summary>Forgets the kept fresh start: the one asked as <paramref name="requestId"/>, or whichever is kept when null.</summary>
    public void ForgetFreshStart(string? requestId)
    {
        if (FreshStartKept is not { } kept || requestId is not null && kept.Asked.RequestId != requestId) return;
        _db.SaveLocalSetting(FreshStartSetting, null);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starts the shop again, empty, on a new computer waiting to join: it becomes register
    /// <paramref name="register"/> of a new shop under this computer's own key.
    /// </summary>
    /// <param name="othersGone">Whether the site took the shop's other registers out of use.</param>
    public string StartFreshOnJoin(NewShop shop, int register, IKeyWrapper wrapper, DeviceConfiguration devices,
        Action<byte[]>? dataKey, byte[] firstKey, bool othersGone)
    {
        ArgumentNullException.ThrowIfNull(shop);
        if (Hold is not { Joining: true })
            throw new InvalidOperationException("Only a new computer joining the shop starts the shop fresh on itself.");
        var activation = ShopSetup.ActivationOf(_db)
            ?? throw new InvalidOperationException("This computer is not activated on GALBERIX's site, so it cannot start the shop.");
        var wrapped = new SqliteRegisterKeyStore(_db).Load()
            ?? throw new InvalidOperationException("This computer has no signing key of its own to start the shop under.");
        var staging = _db.Path + ShopSetup.StagingSuffix;
        DeleteScratch(staging);
        var record = ShopSetup.MakeNewShop(staging, shop, activation, wrapper, devices, _now,
            new ActivationKey(wrapped, _ownKey()), dataKey, register, firstKey);
        Swap(staging, "joining");
        Changed?.Invoke(this, EventArgs.Empty);
        var said = $"The shop was started fresh on this computer as {record.Label}: {shop.StoreName.Trim()}, with {shop.AdminName.Trim()} its first admin."
            + (othersGone ? " The shop's other registers are out of use." : string.Empty);
        _record?.Invoke(said);
        return said;
    }

    public RollbackPreview PreviewRollBack(BackupInfo backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        return Preview(PastThePoint(backup.Point));
    }

    public RollbackOutcome RollBackShop(BackupInfo backup, Operator admin)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(admin);
        if (Hold is not null)
            throw new InvalidOperationException("This computer has not caught up with the shop yet, so it cannot roll the shop back.");
        var setAside = PastThePoint(backup.Point);
        var sales = setAside.Where(e => e.Kind == EntryKinds.SaleCompleted).Select(e => PayloadJson.Read<SalePayload>(e.Payload)).ToList();
        var flag = new RestoreFlag(_db.Generation + 1, Guid.NewGuid().ToString("N"), backup, _db.Station, _db.Identity.PublicKey, _now(),
            admin.Id, admin.Name,
            sales.GroupBy(s => s.Register).ToDictionary(g => g.Key, g => g.Max(s => s.Sequence)),
            [.. setAside.Where(e => e.Kind == EntryKinds.CheckIssued).Select(e => PayloadJson.Read<CheckEntryPayload>(e.Payload).Number)]);
        var signed = _signer.Sign(flag, admin);
        return Roll(signed, null, setAside, $"Register {_db.Station.ToString(CultureInfo.InvariantCulture)} restored the shop to {backup.Name}.");
    }

    public RollbackOutcome? TryFollow(bool counterIdle)
    {
        if (PendingFlag() is null) LookForFlag();
        if (PendingFlag() is not { } pending || !counterIdle) return null;
        var signed = PayloadJson.Read<SignedRestoreFlag>(pending.Entry.Payload);
        if (_verifier.Refusal(signed, ActiveAdmin) is { } refusal)
        {
            LastRefusal = refusal;
            _record?.Invoke($"The roll-back from Register {signed.Flag.IssuedBy.ToString(CultureInfo.InvariantCulture)} was not followed: {refusal}");
            return null;
        }
        LastRefusal = string.Empty;
        return Roll(signed, pending.Entry, PastThePoint(signed.Flag.Backup.Point),
            $"Register {signed.Flag.IssuedBy.ToString(CultureInfo.InvariantCulture)} restored the shop to {signed.Flag.Backup.Name}.");
    }

    /// <summary>Removes a scratch copy of a database and the files SQLite keeps beside it.</summary>
    public static void DeleteScratch(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        foreach (var side in new[] { string.Empty, "-wal", "-shm", "-journal" })
            File.Delete(path + side);
    }

    /// <summary>
    /// Builds, at <paramref name="staging"/>, a register's data from a backup file: the backup's
    /// data, held until this computer has its number and has caught up.
    /// </summary>
    public static void BuildReplacement(string chosen, string staging, BackupInfo backup, DateTimeOffset at, Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(backup);
        using var db = PosDatabase.RestoreSnapshot(chosen, staging, backup.Register, now);
        db.BeginHold(new RestoreHold(at, backup));
    }

    /// <summary>
    /// Begins the next generation: the file is rebuilt from the entries up to the flag's backup,
    /// the flag (this register's own, or the one it follows with a note that it followed), and
    /// this register's own state; what lay past the backup is set aside in the archive of the
    /// generation it belonged to.
    /// </summary>
    private RollbackOutcome Roll(SignedRestoreFlag signed, LogEntry? followed, IReadOnlyList<LogEntry> setAside, string message)
    {
        var flag = signed.Flag;
        var was = _db.Generation;
        var point = flag.Backup.Point;
        var kept = _db.AllEntries().Where(e => e.Seq <= point.GetValueOrDefault(e.Station)).ToList();
        var staging = _db.Path + ".rollback";
        DeleteScratch(staging);
        var preview = Preview(setAside);
        using (var next = PosDatabase.Open(staging, _db.Station, _now))
        {
            next.Signer = _db.Signer;
            next.Import(kept);
            next.CopyLocalStateFrom(_db);
            ShopSetup.CarryIdentity(_db, next);
            if (followed is null)
                next.Write(ctx => ctx.Append(EntryKinds.ShopRestored, PayloadJson.Write(signed), null, flag.Generation));
            else
            {
                next.Import([followed]);
                next.Write(ctx => ctx.Append(EntryKinds.RestoreFollowed, PayloadJson.Write(new RestoreFollowedPayload(
                    flag.Generation, flag.Nonce, flag.IssuedBy, _now(), preview, flag.InvoiceFloors, flag.ChecksSetAside)), null, flag.Generation));
            }
        }
        var archive = new RollbackArchive(_db.ArchivePath(was));
        archive.Describe(new Dictionary<string, string>
        {
            ["backup"] = flag.Backup.Name,
            ["ordered"] = $"Ordered by {flag.AdminName} on Register {flag.IssuedBy.ToString(CultureInfo.InvariantCulture)}, {ShopCoverage.When(flag.IssuedAt, _now())}.",
        });
        archive.Add(setAside, RollbackArchive.AfterTheBackup, _now());
        Swap(staging, "generation-" + was.ToString(CultureInfo.InvariantCulture));
        _db.SaveLocalSetting(PendingSetting, null);
        _record?.Invoke(message + " " + preview.Describe() + " set aside.");
        Changed?.Invoke(this, EventArgs.Empty);
        return new RollbackOutcome(flag.Generation, preview, archive.FilePath, message);
    }

    /// <summary>Puts a rebuilt file in place of this one; the old one is kept beside it.</summary>
    private void Swap(string staging, string why) =>
        _db.SwapIn(staging, $"{_db.Path}.{why}-{_now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}");

    /// <summary>What this file holds past a backup's point, in log order.</summary>
    private List<LogEntry> PastThePoint(IReadOnlyDictionary<int, long> point) =>
        [.. _db.AllEntries().Where(e => e.Seq > point.GetValueOrDefault(e.Station))
            .OrderBy(e => e.Lamport).ThenBy(e => e.Station).ThenBy(e => e.Seq)];

    /// <summary>What a roll-back would undo, counted by what each entry is.</summary>
    private static RollbackPreview Preview(IReadOnlyList<LogEntry> entries)
    {
        var sales = entries.Where(e => e.Kind == EntryKinds.SaleCompleted).Select(e => PayloadJson.Read<SalePayload>(e.Payload)).ToList();
        var sold = sales.Where(s => s.ReturnOf is null).ToList();
        var numbers = sold.Select(s => new InvoiceNumber(s.Register, s.Sequence)).OrderBy(n => n.Register).ThenBy(n => n.Sequence).ToList();
        var invoices = numbers.Count switch
        {
            0 => null,
            1 => "Invoice " + numbers[0],
            _ => $"Invoices {numbers[0]} to {numbers[^1]}",
        };
        var payments = entries.Count(e => e.Kind is EntryKinds.DealerAccountPosted or EntryKinds.LayawayPaid);
        var voids = entries.Count(e => e.Kind == EntryKinds.SaleVoided);
        var checks = entries.Where(e => e.Kind == EntryKinds.CheckIssued).Select(e => PayloadJson.Read<CheckEntryPayload>(e.Payload).Number).ToList();
        var edits = entries.Count(e => e.Kind.EndsWith(".saved", StringComparison.Ordinal));
        return new RollbackPreview(entries.Count, sold.Count, sold.Sum(s => s.Totals.Total), invoices, sales.Count - sold.Count, voids,
            payments, checks, edits, entries.Count - sales.Count - voids - payments - checks.Count - edits);
    }

    /// <summary>Asks the reachable registers whether one has begun a generation this register has not followed.</summary>
    private void LookForFlag()
    {
        var generation = _db.Generation;
        foreach (var peer in _link.Reachable())
            if (peer.EntriesAfter(_db.AskFrom(), 1, generation).FirstOrDefault(e => e.Kind == EntryKinds.ShopRestored && e.Generation == generation + 1) is { } flag)
            {
                Received(flag);
                return;
            }
    }

    /// <summary>Keeps a roll-back flag that arrived, and has the counter follow it when it is free.</summary>
    private void Received(LogEntry flag)
    {
        if (!KeepPending(_db, flag, _now())) return;
        Changed?.Invoke(this, EventArgs.Empty);
        if (CounterIdle?.Invoke() == true) FollowAtCounter?.Invoke();
    }

    /// <summary>Keeps a roll-back flag a pull brought, for the register to follow; false when it is kept already.</summary>
    internal static bool KeepPending(PosDatabase db, LogEntry flag, DateTimeOffset at)
    {
        if (db.LocalSetting(PendingSetting) is { } json && PayloadJson.Read<Waiting>(json).Entry.Id == flag.Id) return false;
        db.SaveLocalSetting(PendingSetting, PayloadJson.Write(new Waiting(flag, at)));
        return true;
    }

    private Waiting? PendingFlag() =>
        _db.LocalSetting(PendingSetting) is { } json ? PayloadJson.Read<Waiting>(json) : null;

    private bool ActiveAdmin(string id) =>
        new SqliteUserRepository(_db).All().Any(u => u.Id == id && u is { Role: UserRole.Admin, Active: true });

    private void SaveFreshStart(FreshStartKept kept)
    {
        _db.SaveLocalSetting(FreshStartSetting, PayloadJson.Write(kept));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>A roll-back flag received and waiting to be followed.</summary>
    private sealed record Waiting(LogEntry Entry, DateTimeOffset ReceivedAt);

    /// <summary>Proves the records a register writes going on alone with an admin's approval.</summary>
    private sealed class AdminChange(AdminApprovalSigner approval) : IRegisterChangeSigner
    {
        public RegisterChangeProof Prove(RegisterRecord record, string predecessor) =>
            RegisterChangeProof.Admin(approval, record, predecessor);
    }
}
