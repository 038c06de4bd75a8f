using System.Globalization;
using System.Security.Cryptography;
using JalmeTia.Core;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Data.Backup;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Backs this register's file up: a copy sealed under the company's data key to every destination
/// turned on; the copies in the backups folder beside the database are listed with theirs. The main register
/// runs each destination's backup once on its days, at its hour, claiming the day's job so two
/// registers never both do it; anyone may back up by hand.
/// </summary>
public sealed class BackupService : IBackupDesk
{
    /// <summary>The local setting holding the last runs, so the reading outlasts a restart.</summary>
    public const string StatusSetting = "backup-status";

    /// <summary>How often the schedule is looked at.</summary>
    public static readonly TimeSpan LookEvery = TimeSpan.FromMinutes(1);

    private readonly PosDatabase _db;
    private readonly SqliteSettingsStore _settings;
    private readonly CompanyKeyring _secrets;
    private readonly SqliteJobClaimRepository _jobs;
    private readonly Func<bool> _isMain;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<BackupDestinationSettings, IBackupDestination> _destination;
    private readonly ActivityLog _log;
    private readonly string _escrowKey;
    private readonly string _folder;
    private readonly SemaphoreSlim _running = new(1, 1);

    /// <param name="escrowKey">The public key the company's data key is sealed to, for the site's escrow.</param>
    /// <param name="folder">The backups folder beside the database: its copies, and the cache of fetched ones.</param>
    public BackupService(PosDatabase db, SqliteSettingsStore settings, CompanyKeyring secrets, SqliteJobClaimRepository jobs,
        Func<bool> isMain, Func<DateTimeOffset> now, Func<BackupDestinationSettings, IBackupDestination> destination,
        ActivityLog log, string escrowKey, string folder)
    {
        _db = db;
        _settings = settings;
        _secrets = secrets;
        _jobs = jobs;
        _isMain = isMain;
        _now = now;
        _destination = destination;
        _log = log;
        _escrowKey = escrowKey;
        _folder = folder;
    }

    public event EventHandler? Changed;

    public BackupSettings Settings => _settings.Store.Backup;

    public BackupStatus Status
    {
        get
        {
            var kept = Kept();
            return new BackupStatus(Settings.On, kept.LastSuccessAt, kept.LastRun, Settings.On ? Settings.NextDue(_now()) : null,
                TimeSpan.FromHours(Settings.WarnAfterHours), kept.LastTest);
        }
    }

    /// <summary>
    /// Whether this register can seal a copy: it opens the company data key, or makes it now. Turning
    /// backups on is what the setup does with it, so this does not wait for that.
    /// </summary>
    public bool CanBackUp => _secrets.State is not (CompanyKeyState.CouldNotOpen or CompanyKeyState.Unreadable);

    /// <summary>Every copy that can be restored from: the plain ones here, and each destination's sealed ones.</summary>
    public IBackupCatalog Catalog => new CompositeBackupCatalog(() =>
        [new FolderBackupCatalog(_folder), .. Settings.Destinations.Select(d =>
            (IBackupCatalog)new EncryptedBackupCatalog(_destination(d), _secrets.ExportCompanyDataKeyForBackup, Path.Combine(_folder, "cache")))]);

    public bool CanLockForOwner => Settings.Destinations.Any(d => d.Kind == BackupDestinationKind.GtServer);

    public Task<BackupRun> BackUpNowAsync(CancellationToken cancellationToken = default) =>
        BackUpNowAsync(Settings, cancellationToken);

    public async Task<BackupRun> BackUpNowAsync(BackupSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var run = await RunAsync(settings.Destinations, cancellationToken).ConfigureAwait(false);
        Keep(Kept() with { LastRun = run, LastSuccessAt = run.AllOk ? run.At : Kept().LastSuccessAt });
        return run;
    }

    public async Task<BackupRun> TestRestoreNowAsync(BackupSettings? settings = null, CancellationToken cancellationToken = default)
    {
        var on = settings ?? Settings;
        var run = await BackUpNowAsync(on, cancellationToken).ConfigureAwait(false);
        return Test(on.Destinations, run);
    }

    /// <summary>Fetches back the copy each destination of <paramref name="run"/> just kept, and opens it as a restore would.</summary>
    private BackupRun Test(IReadOnlyList<BackupDestinationSettings> destinations, BackupRun run)
    {
        var outcomes = new List<DestinationOutcome>();
        foreach (var (d, put) in destinations.Zip(run.Outcomes))
        {
            if (!put.Ok) { outcomes.Add(put); continue; }
            // The copy just kept is fetched back, opened and checked as a restore would.
            var catalog = new EncryptedBackupCatalog(_destination(d), _secrets.ExportCompanyDataKeyForBackup, Path.Combine(_folder, "cache"));
            var copy = catalog.List().FirstOrDefault();
            var fetched = copy is null ? null : catalog.Fetch(copy.Id);
            var opens = fetched is not null && BackupFile.Read(fetched) is not null;
            // Nothing fetched for the test is kept.
            if (fetched is not null) { DatabaseRestore.DeleteScratch(fetched); File.Delete(Path.ChangeExtension(fetched, EncryptedBackup.Extension)); }
            outcomes.Add(new DestinationOutcome(put.Name, _now(), opens, opens
                ? "the copy kept there opens"
                : "the copy kept there could not be opened: " + (catalog.LastProblem ?? "it did not come back")));
        }
        var test = new BackupRun(_now(), outcomes);
        Keep(Kept() with { LastTest = test });
        return test;
    }

    public async Task<IReadOnlyList<string>> TestAsync(BackupSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var lines = new List<string>();
        if (settings.Problem() is { } problem) lines.Add(problem);
        foreach (var d in settings.Destinations)
        {
            // Each destination says in its own words how the try went, working or not.
            try { lines.Add(d.Name + ": " + await _destination(d).TestAsync(cancellationToken).ConfigureAwait(false)); }
            catch (Exception e) when (e is BackupDestinationException or IOException or HttpRequestException)
            {
                lines.Add(d.Name + ": " + e.Message);
            }
        }
        return lines;
    }

    public string? RecoveryKeyText()
    {
        var key = _secrets.ExportCompanyDataKeyForBackup();
        if (key is null) return null;
        try { return RecoveryKey.Format(key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public void RecoveryKeyKept()
    {
        if (_secrets.KeyId is { } keyId) SheetKeptAtSetup(_db, keyId, _now());
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SettingsChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public async Task<string> LockForOwnerAsync(string password, string ownerCode, CancellationToken cancellationToken = default)
    {
        if (Settings.Destinations.FirstOrDefault(d => d.Kind == BackupDestinationKind.GtServer) is not { } gt
            || _destination(gt) is not ICompanyKeyLocks locks)
            throw new InvalidOperationException("Restore by sign-in needs a register activated on GALBERIX's site.");
        var key = _secrets.ExportCompanyDataKeyForBackup()
            ?? throw new InvalidOperationException("This register cannot open the company data key, so it cannot lock it for the owner.");
        try
        {
            var at = await locks.StoreCompanyKeyLockAsync(CompanyKeyLock.Lock(key, password), ownerCode, cancellationToken).ConfigureAwait(false);
            return "The owner's copies are locked with her password, since " + at.ToString("h:mm tt, d MMM", CultureInfo.InvariantCulture) + ".";
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Runs the schedule until <paramref name="stopping"/>: on the main register, each destination due
    /// today and not yet backed up by any register is backed up once.
    /// </summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await RunDueAsync(stopping).ConfigureAwait(false);
                await Task.Delay(LookEvery, stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or BackupDestinationException)
            {
                _log.Write("Backup", "The scheduled backup could not run just now: " + e.Message, false);
            }
        }
    }

    /// <summary>Records that the recovery sheet for <paramref name="keyId"/> was kept when the shop was set up.</summary>
    public static void SheetKeptAtSetup(PosDatabase db, string keyId, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        db.Write(ctx => ctx.Append(EntryKinds.CompanyKeyTaken,
            PayloadJson.Write(new KeyTaken(db.Station, keyId, at, null) { RecoverySheetKept = true })));
    }

    private async Task RunDueAsync(CancellationToken stopping)
    {
        var settings = Settings;
        if (!settings.On || !_isMain()) return;
        var now = _now();
        var day = BackupSettings.DayKey(now);
        var due = settings.Destinations.Where(d =>
            BackupSchedule.DueOn(settings, d, DateOnly.FromDateTime(now.DateTime), now.Offset) is { } at && at <= now
            && !_jobs.All().Any(c => c.Key == BackupSchedule.JobKey(day, d))).ToList();
        // Each destination's day is claimed before it runs, so a second register finds it taken.
        var claimed = due.Where(d => _jobs.TryClaim(BackupSchedule.JobKey(day, d), _settings.Station.StationName, now) is not null).ToList();
        if (claimed.Count == 0) return;
        var run = await RunAsync(claimed, stopping).ConfigureAwait(false);
        Keep(Kept() with { LastRun = run, LastSuccessAt = run.AllOk ? run.At : Kept().LastSuccessAt });
        _log.Write("Backup", run.Describe(), run.AllOk);
        // Every so many days what was just sent is also restored to a throwaway place and checked.
        if (settings.TestRestoreEveryDays > 0 && (Kept().LastTest is not { } last || now - last.At >= TimeSpan.FromDays(settings.TestRestoreEveryDays)))
        {
            var test = Test(claimed, run);
            _log.Write("Backup", "test restore: " + test.Describe(), test.AllOk);
        }
    }

    /// <summary>One go: a copy of the file sealed under the company's key, then sent to each destination, each answering for itself.</summary>
    private async Task<BackupRun> RunAsync(IReadOnlyList<BackupDestinationSettings> destinations, CancellationToken cancellationToken)
    {
        await _running.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var outcomes = new List<DestinationOutcome>();
            if (destinations.Count == 0) return new BackupRun(_now(), outcomes);
            var key = _secrets.ExportCompanyDataKeyForBackup();
            if (key is null)
                return new BackupRun(_now(), [.. destinations.Select(d => new DestinationOutcome(d.Name, _now(), false,
                    "this register cannot open the company data key, so nothing was sealed to send"))]);
            // The plain copy is only what is sealed: it and the sealed file go once sent.
            var cache = Path.Combine(_folder, "cache");
            var plain = Path.Combine(cache, Guid.NewGuid().ToString("N") + ".db");
            var sealedCopy = plain + EncryptedBackup.Extension;
            try
            {
                Directory.CreateDirectory(cache);
                _db.SnapshotTo(plain);
                var copy = BackupFile.Read(plain) ?? throw new IOException("The copy just taken could not be read back from " + plain + ".");
                var manifest = EncryptedBackup.Encrypt(plain, sealedCopy, key, copy,
                    ProgramVersion.Current.Number);
                foreach (var d in destinations)
                {
                    try
                    {
                        var destination = _destination(d);
                        if (destination is ICompanyKeyLocks locks)
                            await locks.EscrowAsync(manifest.KeyId, EscrowSeal.Seal(_escrowKey, key), cancellationToken).ConfigureAwait(false);
                        var put = await destination.PutAsync(sealedCopy, manifest, cancellationToken).ConfigureAwait(false);
                        outcomes.Add(new DestinationOutcome(d.Name, _now(), put.Stored is not null, put.Message));
                    }
                    catch (Exception e) when (e is BackupDestinationException or IOException or HttpRequestException)
                    {
                        outcomes.Add(new DestinationOutcome(d.Name, _now(), false, e.Message));
                    }
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                DatabaseRestore.DeleteScratch(plain);
                DatabaseRestore.DeleteScratch(sealedCopy);
            }
            return new BackupRun(_now(), outcomes);
        }
        finally
        {
            _running.Release();
        }
    }

    private Runs Kept() =>
        _db.LocalSetting(StatusSetting) is { } json ? PayloadJson.Read<Runs>(json) : new Runs(null, null, null);

    private void Keep(Runs runs)
    {
        _db.SaveLocalSetting(StatusSetting, PayloadJson.Write(runs));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What the reading remembers of the runs.</summary>
    private sealed record Runs(DateTimeOffset? LastSuccessAt, BackupRun? LastRun, BackupRun? LastTest);
}
