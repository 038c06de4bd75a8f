using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Backup.Cloud;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Setup;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Settings &gt; Backup: the destinations the daily backup goes to — GT's server, a folder (USB, network
/// share), the shop's own cloud drives — what time each, how many backups a folder keeps, and the
/// test-restore cadence and warning threshold; plus Back up now, Test destinations, Test restore now, Set up
/// backup (the wizard), the recovery key (admin PIN) and the records export. Test tries what is typed in the
/// boxes, saved or not. A change is written to the store settings.
/// </summary>
public sealed partial class BackupSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    /// <summary>How many recent backups a folder keeps when the field cannot say otherwise.</summary>
    private const int DefaultKeep = 30;

    /// <summary>The formats a time of day is written in, 24-hour; parsed with the invariant culture.</summary>
    private static readonly string[] TimeFormats = ["H:mm", "HH:mm", "Hmm", "HHmm"];

    /// <summary>The store file's content and its versions as last read. <see cref="Build"/>'s result is
    /// written with these — a field the screen does not edit is the file's own.</summary>
    private readonly ISettingsStore _store;
    private StoreSettings _loaded;
    private IReadOnlyDictionary<string, Guid> _versions;
    private readonly IBackupDesk _desk;
    private readonly IAuthorization _authorization;
    private readonly IDialogService _dialogs;
    private readonly IClock _clock;
    private readonly Action<string> _recordSecurity;
    /// <summary>The other register, by name — named in the messages when this one cannot do the job.</summary>
    private readonly Func<string> _otherRegister;

    public const string OwnerLockMissingScope =
        "Until it is, backups made under this key open only with the printed recovery key. If the shop's " +
        "key has changed, a backup made under an earlier key opens as it did - GT's site says what its " +
        "newest backup needs.";

    public const string KeptQuestion = "Have you written it down and put it somewhere safe?";

    public const string KeptAnswer = "I have written it down and put it somewhere safe";

    public const string LockForOwnerTitle = "Set up restore by sign-in";

    public const string LockForOwnerAccept = "Set it up";

    public const string ExportTitle = "Export records";

    public BackupSectionViewModel(ISettingsStore store, IBackupDesk desk, IAuthorization authorization,
        IDialogService dialogs, IClock clock, Action<string> recordSecurity,
        Func<string> otherRegister = null, Func<Task<bool>> restore = null)
    {
        // The Restore rail action sits with Backup; null runs with no Restore action.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The loaded settings and their versions are taken together, so a save compares against
        // the copy the screen was filled from.
        _loaded = store.Store;
        _versions = store.StoreVersions();
        _desk = desk ?? throw new ArgumentNullException(nameof(desk));
        _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _recordSecurity = recordSecurity ?? throw new ArgumentNullException(nameof(recordSecurity));
        // A register not named falls back to a general phrase in the messages.
        _otherRegister = otherRegister ?? (() => "the other register");
        Message = string.Empty;

        Load(_loaded.Backup);

        // Every command also waits for Busy to clear; OnBusyChanged re-asks them all when it
        // changes.
        BackUpNowCommand = new AsyncRelayCommand(BackUpNowAsync, () => _desk.CanBackUp && !Busy);
        TestCommand = new AsyncRelayCommand(TestAsync, () => !Busy);
        RecoveryKeyCommand = new AsyncRelayCommand(ShowRecoveryKeyAsync, () => _desk.CanBackUp && !Busy);
        PrintRecoveryKeyCommand = new AsyncRelayCommand(PrintRecoveryKeyAsync, () => _desk.CanBackUp && !Busy);
        LockForOwnerCommand = new AsyncRelayCommand(LockForOwnerAsync, () => _desk.CanLockForOwner && !Busy);
        TestRestoreCommand = new AsyncRelayCommand(TestRestoreAsync, () => _desk.CanBackUp && !Busy);
        // Set up backup: where to, what time, the recovery key, then a first backup and a test restore.
        WizardCommand = new AsyncRelayCommand(WizardAsync, () => _desk.CanBackUp && !Busy && CanEdit);
        // The shop's own cloud drives: one sign-in screen at a time (Busy).
        ConnectGoogleCommand = new AsyncRelayCommand(() => ConnectAsync(CloudProvider.Google),
            () => !Busy && CanEdit);
        ConnectOneDriveCommand = new AsyncRelayCommand(() => ConnectAsync(CloudProvider.Microsoft),
            () => !Busy && CanEdit);
        // Export records: only where records can be read.
        ExportRecordsCommand = new AsyncRelayCommand(ExportRecordsAsync, () => Records != null && !Busy);

        Keys =
        [
            new RailAction("Alt+W", "Set up backup", WizardCommand, RailTone.Primary)
            {
                Help = "A short guided setup: where to, what time, the recovery key printed, then a first " +
                       "backup and a test restore - backup is turned on only once both have worked."
            },
            new RailAction("Alt+B", "Back up now", BackUpNowCommand)
            {
                Help = "Takes a backup now and sends it to every destination saved (Alt-S saves what was just " +
                       "changed first), whatever the time of day."
            },
            new RailAction("Alt+T", "Test destinations", TestCommand)
            {
                Help = "Tries each destination as it is typed here, saved or not - the folder can be " +
                       "written, GT's server and the drives answer - and says how each went."
            },
            new RailAction("Alt+V", "Test restore now", TestRestoreCommand)
            {
                Help = "Restores the newest backup at each saved destination to a throwaway place and checks " +
                       "it opens and matches this register's data; nothing is kept. Done by itself every few days too."
            },
            .. restore == null ? Array.Empty<RailAction>() : new RailAction[]
            {
                new("Alt+R", "Restore from a backup", new AsyncRelayCommand(async () =>
                {
                    // Settings close only when the restore reports it went ahead.
                    if (await restore())
                    {
                        RequestCloseSettings();
                    }
                }))
                {
                    Help = "Replace this computer with a backup of it, or roll the whole shop back to a " +
                           "backup. Needs the admin PIN."
                }
            },
            new RailAction("Alt+C", "Show recovery key (admin PIN)", RecoveryKeyCommand)
            {
                Help = "Shows the recovery key, after the admin PIN, to write down and keep in the office " +
                       "safe: it opens every backup, on a new computer too. Recorded in the security log."
            },
            new RailAction("Alt+P", "Print recovery key (admin PIN)", PrintRecoveryKeyCommand)
            {
                Help = "Prints the recovery key on the report printer, after the admin PIN, for the office " +
                       "safe. Recorded in the security log - who printed it, never the key."
            },
            new RailAction("Alt+L", "Set up restore by sign-in (admin PIN)", LockForOwnerCommand)
            {
                Help = "Restore by sign-in, after the admin PIN: the owner types their password for " +
                       "shopowners.example twice and the code from their authenticator app - so a computer " +
                       "replacing a dead one opens GT's backups with that password instead of the printed " +
                       "recovery key. The site keeps a locked copy it cannot open."
            },
            new RailAction("Alt+G", "Connect Google Drive", ConnectGoogleCommand)
            {
                Help = "Connects the shop's own Google Drive: sign in on a phone or another computer with the " +
                       "shop's own Google account, with the code shown. Alt-S saves it."
            },
            new RailAction("Alt+O", "Connect OneDrive", ConnectOneDriveCommand)
            {
                Help = "Connects the shop's own OneDrive: sign in on a phone or another computer with the " +
                       "shop's own Microsoft account, with the code shown. Alt-S saves it."
            },
            new RailAction("Alt+X", "Export records (admin PIN)", ExportRecordsCommand)
            {
                Help = "Writes the shop's records - sales and their lines, voids, vendors, booths, the " +
                       "vendors' accounts, checks, customers, gift cards and store credit, layaways, users " +
                       "- as spreadsheet (CSV) files into a new folder inside the folder you pick, after " +
                       "the admin PIN. Never a tax ID, a PIN or a gift card's code. Recorded in the " +
                       "security log."
            }
        ];
    }

    /// <summary>Fills the screen from the stored backup settings.</summary>
    private void Load(BackupSettings backup)
    {
        On = backup.On;

        // GT's server and the folder: the first row of each kind.
        var gt = backup.Destinations.FirstOrDefault(d => d.Kind == BackupDestinationKind.GtServer);
        ToGtServer = gt != null;
        GtAtText = Time(gt?.At);
        var folder = backup.Destinations.FirstOrDefault(d => d.Kind == BackupDestinationKind.Folder);
        FolderPath = folder?.Path ?? string.Empty;
        // With no folder row the keep box shows DefaultKeep, 30.
        KeepText = (folder?.Keep ?? DefaultKeep).ToString(CultureInfo.InvariantCulture);
        // The folder's own time, then its days (no days means every day).
        FolderAtText = Time(folder?.At);
        // Days text is read only when days are set; null means every day and shows blank.
        FolderDaysText = folder?.Days == null ? string.Empty : folder.DaysText;
        // The shop's own cloud drives.
        Google.Load(backup.Destinations.FirstOrDefault(d => d.Kind == BackupDestinationKind.GoogleDrive));
        OneDrive.Load(backup.Destinations.FirstOrDefault(d => d.Kind == BackupDestinationKind.OneDrive));

        DailyAtText = backup.DailyAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        WarnAfterHoursText = backup.WarnAfterHours.ToString(CultureInfo.InvariantCulture);
        TestEveryDaysText = backup.TestRestoreEveryDays.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A time for its field: a time of day, 24-hour; blank for "use the daily time".</summary>
    private static string Time(TimeOnly? at) =>
        at.HasValue ? at.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty;

    public override string Title => "Backup";
    protected override string LeaseSection => "backup";
    /// <summary>Laid out as section cards.</summary>
    public override bool OnCards => true;

    /// <summary>This section's own search entries: "cloud" finds it even though no field is named Cloud.</summary>
    public override string SearchTerms =>
        "cloud recovery key destination export records csv spreadsheet";

    public IReadOnlyList<RailAction> Keys { get; }

    public IAsyncRelayCommand BackUpNowCommand { get; }

    public IAsyncRelayCommand TestCommand { get; }

    public IAsyncRelayCommand RecoveryKeyCommand { get; }

    public IAsyncRelayCommand PrintRecoveryKeyCommand { get; }

    public IAsyncRelayCommand TestRestoreCommand { get; }

    public IAsyncRelayCommand WizardCommand { get; }

    public IAsyncRelayCommand LockForOwnerCommand { get; }

    public IAsyncRelayCommand ExportRecordsCommand { get; }

    public IAsyncRelayCommand ConnectGoogleCommand { get; }

    public IAsyncRelayCommand ConnectOneDriveCommand { get; }

    /// <summary>The shop's own Google Drive, as typed and connected on this screen.</summary>
    public CloudDriveFields Google { get; } = new CloudDriveFields("Google Drive");

    /// <summary>The shop's own OneDrive, as typed and connected on this screen.</summary>
    public CloudDriveFields OneDrive { get; } = new CloudDriveFields("OneDrive");

    /// <summary>Restore by sign-in: what this register can do about a restore that asks for the owner's
    /// password, after a note when the shop's key has changed.</summary>
    public string OwnerLockText
    {
        get
        {
            var keyChanged = _desk.KeyChangedNote;
            // A key-changed note leads the text on its own line.
            var lead = keyChanged != null ? keyChanged + "." + Environment.NewLine : string.Empty;
            string line;
            if (_desk.CanLockForOwner)
            {
                var note = _desk.OwnerLockNote;
                // Null note means no backup to GT's server has checked yet; the scope paragraph is
                // added only for the exact "not set up for the key in use" note.
                line = note == null
                    ? "Restore by sign-in: not checked yet (the next backup to GT's server checks). Alt-L sets " +
                      "it up with the owner's password for shopowners.example."
                    : "Restore by sign-in: " + note + "." +
                      (note == "restore by sign-in is not set up for the key in use: the owner locks it with " +
                               "their GT password in Settings > Backup (Alt+L)"
                          ? " " + OwnerLockMissingScope
                          : string.Empty);
            }
            else
            {
                line = "Restore by sign-in: needs a register set up on GT's site that has the shop's key.";
            }
            return lead + line;
        }
    }

    /// <summary>Back up now: the result — or, when the backup could not be taken, an understandable
    /// message, never a crash. A register that can't sell takes the backup only on the admin PIN.</summary>
    private async Task BackUpNowAsync()
    {
        // Read once so the PIN prompt, the log entry and the closing note agree even if the answer
        // changes during the backup.
        var removed = Removed();
        if (removed)
        {
            var auth = await _authorization.RequireAsync(Permission.BackupRestore,
                "Backing up a register that can't sell");
            if (!auth.Granted)
            {
                Message = "No backup was taken: the admin PIN was not given.";
                return;
            }

            _recordSecurity("Backup taken by hand in Settings > Backup on a register that can't sell, " +
                            $"by {auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}.");
        }

        Busy = true;
        Message = "Backing up…";
        try
        {
            var run = await _desk.BackUpNowAsync();
            var result = run.AllOk
                ? $"Backed up: {run.Describe()}."
                : $"The backup did not finish: {run.Describe()}.";
            // A register that can't sell says why nothing, or nothing to GT's server, was sent.
            var note = removed && run.Outcomes.Count == 0
                ? " No destination is saved, and a register that can't sell saves none."
                : removed && _desk.Settings.Destinations.Any(d => d.Kind == BackupDestinationKind.GtServer)
                    ? " GT's server takes no backup from a register that can't sell."
                    : string.Empty;
            Message = result + note;
        }
        catch (InvalidOperationException ex)
        {
            Message = $"The backup was not taken: {ex.Message}";
        }
        finally
        {
            Busy = false;
            // Status lines and the commands that depend on the desk are refreshed whether the
            // backup worked or threw.
            RefreshStatus();
        }
    }

    /// <summary>Test destinations: checks each destination the screen's own fields choose (saved or not)
    /// and shows one line per destination. No admin PIN — it changes nothing.</summary>
    private async Task TestAsync()
    {
        string problem;
        // Test builds from the boxes as typed, so unsaved changes are tried; a field that does not
        // read stops it before any destination is contacted.
        var settings = Build(out problem);
        if (settings == null)
        {
            Message = problem;
            return;
        }

        // An empty list here is the boxes choosing nothing, not a failure: nothing is sent to the
        // desk.
        if (settings.Destinations.Count == 0)
        {
            Message = "There is no destination to test: tick GT's server, or type a folder.";
            return;
        }

        Busy = true;
        Message = "Testing…";
        try
        {
            Message = string.Join(Environment.NewLine, await _desk.TestAsync(settings));
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Show recovery key: gated by the admin PIN and recorded in the security log. The key shows in
    /// a popup, which can also print it; the answer marks the key kept.</summary>
    private async Task ShowRecoveryKeyAsync()
    {
        var auth = await _authorization.RequireAsync(Permission.BackupRestore, "Show the recovery key");
        if (!auth.Granted)
        {
            Message = "The recovery key was not shown: the admin PIN was not given.";
            return;
        }

        // Asked only after the PIN, so a register that has no key yet still asks for the PIN
        // first; null means the key is not here and the other register is named.
        var key = _desk.RecoveryKeyText();
        if (key == null)
        {
            Message = $"This register can't show the recovery key yet - show it on {_otherRegister()}.";
            return;
        }

        // Logged before the popup opens: the key has been shown the moment the dialog appears,
        // whether or not it is kept.
        _recordSecurity("Recovery key shown in Settings > Backup to " +
                        $"{auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}.");
        Message = string.Empty;
        var printer = Print;
        // With no printer the popup gets no print action; the callback returns null on success,
        // otherwise the message the popup shows.
        var shown = new RecoveryKeyShownViewModel(key, printer == null ? null : async () =>
        {
            var result = await printer(RecoveryKeySheet.Document(StoreName, key, _clock.Now,
                auth.Operator.Name));
            if (!result.Succeeded)
            {
                return $"The recovery key did not print: {result.Message} " +
                       "Alt+P tries again; or write it down and press Y.";
            }

            _recordSecurity("Recovery key printed in Settings > Backup by " +
                            $"{auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}.");
            return null;
        });
        var done = await _dialogs.ShowAsync(shown);
        // A closed popup or no answer leaves the key not marked kept.
        if (!done || shown.Kept is not RecoveryKeyKept kind)
        {
            return;
        }

        // Marks the key kept; written down adds the security-log entry, printed was logged at print time.
        _desk.RecoveryKeyKept();
        // A printed key was logged when it printed, so only the written-down answer adds an entry
        // here.
        if (kind == RecoveryKeyKept.WrittenDown)
        {
            _recordSecurity($"{auth.Operator.Name} said the recovery key shown in Settings > Backup " +
                            "was written down and put somewhere safe.");
        }
        else
        {
            Message = "The recovery key printed. Keep the sheet in the office safe.";
        }
        RefreshStatus();
    }

    /// <summary>The keep-it advice shown with the recovery key.</summary>
    public static string RecoveryKeyAdvice =>
        "Write it down or print it, and keep it in the office safe. It opens every backup of this shop - " +
        "anyone who has it can read them - and it is what a new computer asks for to restore a backup " +
        "from a folder or a USB drive.";

    /// <summary>The shop's name from the store settings.</summary>
    public string StoreName => _store.Store.StoreName;

    /// <summary>What restore by sign-in does, shown on the owner's password screen.</summary>
    public static string LockForOwnerExplanation =>
        "Lets a computer that replaces a dead one open GT's backups with the owner's password for " +
        "shopowners.example, instead of the printed recovery key (keep that too). The owner types the " +
        "password they sign in to shopowners.example with - twice - and the code from their authenticator " +
        "app. The site keeps a locked copy it cannot open. Do this again whenever the owner changes that " +
        "password.";

    /// <summary>Restore by sign-in: locks the shop's key with the owner's password on GT's site.
    /// Admin-PIN-gated and recorded in the security log; the site's answer is shown.</summary>
    private async Task LockForOwnerAsync()
    {
        var auth = await _authorization.RequireAsync(Permission.BackupRestore, LockForOwnerTitle);
        if (!auth.Granted)
        {
            Message = "Not set up: the admin PIN was not given.";
            return;
        }
        var screen = new OwnerPasswordViewModel(LockForOwnerTitle, LockForOwnerExplanation,
            true, LockForOwnerAccept);
        if (!await _dialogs.ShowAsync(screen))
        {
            // The typed password is forgotten on every path: here when the screen is closed, in
            // finally after the call.
            screen.Forget();
            return;
        }
        Busy = true;
        Message = "Setting up restore by sign-in with GT's site…";
        try
        {
            Message = await _desk.LockForOwnerAsync(screen.Password, screen.OwnerCode);
            // Reached only when the site accepted; a refusal or failure lands in a catch and
            // nothing is logged.
            _recordSecurity("The company data key was locked with the owner's GT password in Settings > " +
                            "Backup by " +
                            $"{auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}" +
                            "; GT's site keeps the copy (the owner's code confirmed it).");
        }
        catch (CompanyKeyRefusedException ex)
        {
            Message = $"Not set up: {ex.Message}";
        }
        catch (Exception ex) when (ex is BackupDestinationException or InvalidOperationException)
        {
            Message = $"Not set up: {ex.Message}";
        }
        finally
        {
            screen.Forget();
            Busy = false;
            RefreshStatus();
        }
    }

    /// <summary>Print recovery key: the same gates as Show, and a print is recorded in the security log —
    /// who printed it, never the key. A printed key counts as kept.</summary>
    private async Task<bool> PrintRecoveryKeyAsync()
    {
        // The printer is checked before the PIN, so no one is asked for a PIN that cannot lead to
        // a print.
        if (Print == null)
        {
            Message = "There is no report printer to print the recovery key on: show it with Alt-C and " +
                      "write it down.";
            return false;
        }
        var auth = await _authorization.RequireAsync(Permission.BackupRestore, "Print the recovery key");
        if (!auth.Granted)
        {
            Message = "The recovery key was not printed: the admin PIN was not given.";
            return false;
        }
        var key = _desk.RecoveryKeyText();
        if (key == null)
        {
            Message = $"This register can't print the recovery key yet - print it on {_otherRegister()}.";
            return false;
        }
        var result = await Print(RecoveryKeySheet.Document(StoreName, key, _clock.Now,
            auth.Operator.Name));
        if (!result.Succeeded)
        {
            Message = $"The recovery key did not print: {result.Message} Alt-P tries again; Alt-C shows it to " +
                      "write down.";
            return false;
        }
        _recordSecurity("Recovery key printed in Settings > Backup by " +
                        $"{auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}.");
        // Marked kept only after a print that succeeded.
        _desk.RecoveryKeyKept();
        RefreshStatus();
        Message = "The recovery key printed. Keep the sheet in the office safe.";
        return true;
    }

    /// <summary>Export records: the admin PIN first, then the folder to put a new dated folder in (the
    /// backup folder when it exists, otherwise the exports folder); the records are read and written on
    /// <see cref="Background"/>, and the export is recorded in the security log.</summary>
    private async Task ExportRecordsAsync()
    {
        // Read once, so the same records source is used even if the property could change during
        // the prompts.
        var records = Records;
        if (records == null)
        {
            Message = "This register has no records to export.";
            return;
        }
        var auth = await _authorization.RequireAsync(Permission.BackupRestore, "Export the shop's records");
        if (!auth.Granted)
        {
            Message = "No records were exported: the admin PIN was not given.";
            return;
        }
        var name = ShopRecords.FolderName(StoreName, BusinessDate.Of(_clock.Now));
        var current = FolderPath?.Trim() ?? string.Empty;
        // The backup folder is offered only when it exists on this computer; otherwise the exports
        // folder.
        var preferred = current.Length > 0 && Directory.Exists(current)
            ? current
            : ExportsFolder;
        var folder = new PromptViewModel(ExportTitle,
            "The folder to put the records in - a USB drive (E:\\) or a folder on this computer. A new " +
            $"folder, {name}, is made inside it, with a spreadsheet (CSV) file for each kind of record:",
            preferred, ExportFolderProblem, "Export");
        if (!await _dialogs.ShowAsync(folder))
        {
            Message = "No records were exported.";
            return;
        }
        Busy = true;
        Message = "Exporting the records…";
        try
        {
            ShopRecordsWritten written = null;
            var parent = folder.Text.Trim();
            // The read and the write both run on the worker; written is set there and read after
            // the await, so it is set whenever no exception was thrown.
            await Background(() => written = ShopRecords.Write(records(), parent, name));
            _recordSecurity($"Records exported to {written.Folder} by " +
                            $"{auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}.");
            Message = "Records exported to " + written.Folder + ":" + Environment.NewLine +
                      string.Join(Environment.NewLine,
                          written.Files.Select(f => $"{f.Name} - {f.Rows} {(f.Rows == 1 ? "row" : "rows")}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Named plainly: a full disk, an unplugged drive, a folder nothing can write here — never a crash.
            Message = $"The records were not exported: {ex.Message}";
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>The export folder prompt's check: empty, a path that is not whole, or a drive that is not
    /// there is named plainly.</summary>
    private static string ExportFolderProblem(string text)
    {
        var value = text?.Trim() ?? string.Empty;
        // A blank or whitespace-only entry is empty after the trim.
        if (value is [])
        {
            return "Type the folder to put the records in.";
        }
        if (!Path.IsPathFullyQualified(value))
        {
            return "Type the whole folder, with its drive - E:\\ for a USB drive.";
        }
        // Only the drive root is checked; the folder itself may not exist yet.
        if (!Directory.Exists(Path.GetPathRoot(value)))
        {
            return "That drive is not there - is the USB drive plugged in?";
        }
        return null;
    }

    /// <summary>Test restore now: restores the newest backups to a throwaway place and checks them. No admin
    /// PIN — a test changes nothing.</summary>
    private async Task TestRestoreAsync()
    {
        Busy = true;
        Message = "Restoring the newest backups to a throwaway place to check them…";
        try
        {
            var run = await _desk.TestRestoreNowAsync();
            // No outcomes means no saved destination; that is not reported as a failure.
            Message = run.Outcomes.Count == 0
                ? "There is no saved destination to test."
                : run.AllOk
                    ? $"Test restore passed: {run.Describe()}."
                    : $"Test restore failed: {run.Describe()}.";
        }
        catch (InvalidOperationException ex)
        {
            Message = $"No test restore was done: {ex.Message}";
        }
        finally
        {
            Busy = false;
            RefreshStatus();
        }
    }

    /// <summary>Connects one of the shop's own drives through the sign-in screen. A drive switched off on
    /// this computer, a screen closed, or a refused sign-in is named and takes no account.</summary>
    private async Task<bool> ConnectAsync(CloudProvider provider)
    {
        var fields = provider == CloudProvider.Google ? Google : OneDrive;
        // A missing sign-in service or a provider with no app means the drive is switched off on
        // this computer; no sign-in screen opens.
        if (Clouds == null || Clouds.App(provider) == null)
        {
            Message = CloudDrives.SwitchedOff(provider);
            return false;
        }
        var screen = new CloudSignInViewModel(Clouds, provider, SignInWait);
        // Started before the dialog shows, and awaited after it closes, so the sign-in work has
        // ended before its result is read.
        screen.Begin();
        var connected = await _dialogs.ShowAsync(screen);
        await screen.Running;
        // A closed dialog, or one that closed with no connected account, leaves the fields as they
        // were.
        if (!connected || screen.Connected is not { } result)
        {
            Message = screen.Problem is { } why
                ? $"{fields.DriveName} was not connected: {why}"
                : $"{fields.DriveName} was not connected.";
            return false;
        }
        // Only the screen's fields change; the account is saved when the section is saved (Alt-S).
        fields.Connected(result.Account, result.SealedToken);
        _recordSecurity($"{fields.DriveName} connected in Settings > Backup as {result.Account}, " +
                        $"by {By}.");
        Message = $"{fields.DriveName} connected as {result.Account}. Alt-S saves it; from then on the " +
                  "backups go there too.";
        return true;
    }

    /// <summary>Set up backup: a short guided setup — GT's server, a folder, the shop's own cloud drives,
    /// the time of day, the recovery key printed; then a first backup and a test restore. Backup is turned
    /// on and saved only when both succeed.</summary>
    private async Task WizardAsync()
    {
        await _dialogs.ShowAsync(new MessageViewModel("Set up backup", WizardIntro));
        var toGt = await _dialogs.ShowAsync(new ConfirmViewModel("Set up backup - GT's server",
            "Back up to GT's server? GT keeps one backup a night, the 5 most recent, off the premises - " +
            "included in the subscription. Y for yes, N for no.", "Yes, GT's server", false, "No"));
        // The answer replaces the box; the folder prompt below keeps its old value when closed,
        // since its text is taken only when it was accepted.
        ToGtServer = toGt;
        var folder = new PromptViewModel("Set up backup - a folder",
            "A folder to back up to as well - a USB drive, a network share (E:\\Backups). Blank for none:",
            FolderPath, _ => null);
        if (await _dialogs.ShowAsync(folder))
        {
            FolderPath = folder.Text.Trim();
        }
        // The shop's own cloud: offer each drive this register can connect and that is not connected yet.
        foreach (var provider in new[] { CloudProvider.Google, CloudProvider.Microsoft })
        {
            var fields = provider == CloudProvider.Google ? Google : OneDrive;
            // Short-circuit: a drive that cannot be connected here, or is already connected, is
            // not asked about.
            var wanted = Clouds?.App(provider) != null && !fields.IsConnected &&
                         await _dialogs.ShowAsync(new ConfirmViewModel("Set up backup - " + fields.DriveName,
                             "Back up to the shop's own " + fields.DriveName + " too? You sign in with " +
                             "the shop's own account on a phone or another computer.",
                             "Connect " + fields.DriveName, false, "No"));
            if (wanted)
            {
                await ConnectAsync(provider);
            }
        }
        var time = new PromptViewModel("Set up backup - what time",
            "The time each day the backup is taken, 24-hour, by this register's clock (8 PM unless you " +
            "choose another):", DailyAtText,
            text => TimeOnly.TryParseExact(text.Trim(), TimeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _)
                ? null
                : "A time of day, 24-hour, like 20:00.");
        if (await _dialogs.ShowAsync(time))
        {
            DailyAtText = time.Text.Trim();
        }
        if (await _dialogs.ShowAsync(new ConfirmViewModel("Set up backup - the recovery key",
                "Print the recovery key now, for the office safe? It opens every backup of this shop; a new " +
                "computer asks for it. The admin PIN is asked first.",
                "Print it", false, "No")))
        {
            await PrintRecoveryKeyAsync();
        }
        string problem;
        var chosen = Build(out problem);
        // Build's problem is checked first; only settings that read are then checked as if backup
        // were on, so a choice that would be refused once on is caught before any backup is taken.
        if (problem == null)
        {
            // The check runs on a copy with On set: the wizard is about to turn backup on,
            // whatever the box says now.
            problem = (chosen with { On = true }).Problem();
        }
        if (problem != null)
        {
            // The prefix says whether the earlier backup settings still stand, read from the
            // loaded copy.
            Message = NotSaved + problem;
            return;
        }
        Busy = true;
        try
        {
            Message = "Taking the first backup…";
            // The first backup and test restore run on the chosen settings, not the saved ones, so
            // nothing is written until both pass.
            var backedUp = await _desk.BackUpNowAsync(chosen);
            if (!backedUp.AllOk)
            {
                Message = NotSaved +
                          $"the first backup did not work - {backedUp.Describe()}.";
                return;
            }
            Message = "Restoring it to a throwaway place to check it…";
            var tested = await _desk.TestRestoreNowAsync(chosen);
            if (!tested.AllOk)
            {
                Message = NotSaved + "the first backup was taken, but the test restore failed - " +
                          $"{tested.Describe()}.";
                return;
            }
            // On is set only after both have worked, and Build is read again so the saved settings
            // carry On = true.
            On = true;
            // This read cannot fail: the same fields read without a problem at the start of the
            // save step above.
            var settings = Build(out _);
            // Taken before the save so a token renewed during the connect steps does not make the
            // save clash with the file.
            TakeRenewedSignIns();
            SaveStore(_store, _loaded, _loaded with { Backup = settings }, _versions);
            // After saving, the loaded copy and its versions are read back so the next save is
            // compared against what was just written.
            _loaded = _store.Store;
            _versions = _store.StoreVersions();
            Reloaded("backup");
            _desk.SettingsChanged();
            Message = $"Backup is on: the first backup worked and its test restore matched " +
                      $"({tested.Describe()}). From now on it runs every day at {DailyAtText}.";
        }
        catch (InvalidOperationException ex)
        {
            Message = NotSaved + ex.Message;
        }
        finally
        {
            Busy = false;
            RefreshStatus();
        }
    }

    /// <summary>The lead-in to the wizard — what it will do.</summary>
    public static string WizardIntro =>
        "Backup copies the shop's data off this computer every day, encrypted on the register before it " +
        "leaves - wherever it goes, only the shop's recovery key opens it. GT keeps a sealed copy of that " +
        "key, which only GT can open, offline, so a shop that loses its key can still be restored by GT " +
        "- which also means GT could read the backups. Next: where to, what time, the recovery key, then " +
        "a first backup and a test restore. Backup is turned on only once both have worked.";

    /// <summary>The wizard's prefix when it saves nothing: whether backup stays on as it was.</summary>
    private string NotSaved => _loaded.Backup.On
        ? "Backup stays on, with the choices it had before - these were not saved: "
        : "Backup was not turned on: ";

    public override void ShownNow()
    {
        base.ShownNow();
        RefreshStatus();
    }

    /// <summary>Takes the store file as it is now when it differs from the loaded one in the backup section
    /// only by the drives' sealed tokens (a renewed sign-in), so saving does not clash with it.</summary>
    private void TakeRenewedSignIns()
    {
        var current = _store.Store;
        // The comparison drops the sealed tokens on both sides: when the backup section differs
        // only by them, the file holds a renewed sign-in, so it is taken as the loaded copy and
        // its versions, and the save that follows writes over no one's edit.
        if (!StoreSections.Changed(WithoutSealedTokens(current), WithoutSealedTokens(_loaded)).Contains("backup") &&
            StoreSections.Changed(current, _loaded).Contains("backup"))
        {
            var versions = _store.StoreVersions();
            _loaded = current;
            _versions = versions;
            Reloaded("backup");
        }
    }

    public override IEnumerable<string> TypedText() => [FolderPath];

    public override string Validate()
    {
        string problem;
        var settings = Build(out problem);
        // The field problem comes first; only settings that read are checked as a whole.
        return settings == null ? problem : settings.Problem();
    }

    public override string Moved() => MovedByApply();

    public override void Apply()
    {
        var settings = Build(out _);
        // A section that does not read, or whose settings are refused, saves nothing; Validate
        // reports the same problem.
        if (settings == null || settings.Problem() != null)
        {
            return;
        }
        TakeRenewedSignIns();
        SaveStore(_store, _loaded, _loaded with { Backup = settings }, _versions);
        _desk.SettingsChanged();
    }

    /// <summary>Reads the screen into settings, or <c>null</c> + a message naming the first field that
    /// does not read. A cloud destination keeps the token and account from its connect step.</summary>
    public BackupSettings Build(out string problem)
    {
        problem = null;

        // The daily time: a time of day, 24-hour; blank is refused.
        if (!TimeOnly.TryParseExact(DailyAtText?.Trim(), TimeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dailyAt))
        {
            problem = "Daily at: a time of day, 24-hour, like 20:00.";
            return null;
        }
        if (!NumberText.TryInt(WarnAfterHoursText, out var warnAfterHours))
        {
            problem = "Warn after: a whole number of hours.";
            return null;
        }
        if (!NumberText.TryInt(TestEveryDaysText, out var testEvery))
        {
            problem = "Test restore every: a whole number of days, or 0 for none.";
            return null;
        }

        // The folder, when there is one, with its keep count.
        var path = FolderPath?.Trim() ?? string.Empty;
        var keep = DefaultKeep;
        // Keep is only read when a folder is typed; with no folder a bad keep box is no problem
        // and DefaultKeep stands.
        if (path.Length > 0 && !NumberText.TryInt(KeepText, out keep))
        {
            problem = "Folder: keep a whole number of backups.";
            return null;
        }
        // The destinations' own times, then the folder's days (no days means every day).
        if (!OwnTime(GtAtText, "GT's server", out var gtAt, out problem) ||
            !OwnTime(FolderAtText, "Folder", out var folderAt, out problem))
        {
            return null;
        }
        if (!BackupDays.TryParse(FolderDaysText, out var folderDays, out var folderDaysProblem))
        {
            problem = "Folder days: " + folderDaysProblem;
            return null;
        }

        // The shop's own cloud drives, as connected on this screen.
        var google = Google.Build(out problem);
        if (google == null)
        {
            return null;
        }
        var oneDrive = OneDrive.Build(out problem);
        if (oneDrive == null)
        {
            return null;
        }

        var built = new Typed(ToGtServer, gtAt, path, keep, folderAt, folderDays, google, oneDrive);
        // Built on the loaded backup settings with "with", so any backup field this screen has no
        // box for keeps the file's own value.
        return _loaded.Backup with
        {
            On = On,
            Destinations = Destinations(built),
            DailyAt = dailyAt,
            WarnAfterHours = warnAfterHours,
            TestRestoreEveryDays = testEvery
        };
    }

    /// <summary>A destination's own time field, read: a time of day (<see cref="TimeFormats"/>), or blank
    /// for "use the daily time"; anything else is refused by the problem it names.</summary>
    private static bool OwnTime(string text, string what, out TimeOnly? at, out string problem)
    {
        at = null;
        problem = null;
        var trimmed = text?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return true;
        }
        if (!TimeOnly.TryParseExact(trimmed, TimeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var time))
        {
            problem = $"{what} at: a time of day, 24-hour, like 22:00 - or blank for the daily time.";
            return false;
        }
        at = time;
        return true;
    }

    /// <summary>The destinations this screen saves: the first row of each kind is edited in place (order
    /// kept), a further folder row is kept as it is, a further row of another kind is dropped; a kind the
    /// file had no row for is appended at the end when the screen asks for it.</summary>
    private List<BackupDestinationSettings> Destinations(Typed t)
    {
        var list = new List<BackupDestinationSettings>();
        var edited = new HashSet<BackupDestinationKind>();
        foreach (var existing in _loaded.Backup.Destinations)
        {
            // A second or later folder row is copied through untouched, in its place; only the
            // first folder row takes the screen's fields.
            if (existing.Kind is BackupDestinationKind.Folder && edited.Contains(BackupDestinationKind.Folder))
            {
                list.Add(existing);
                continue;
            }
            // A kind already edited once is a duplicate row of a kind other than folder, and it is
            // dropped: the screen shows and saves one row of each such kind.
            if (!edited.Add(existing.Kind))
            {
                continue;
            }
            // Edited returns null when the screen no longer chooses the kind (GT unticked, folder
            // blank), which removes that row from the list.
            var result = Edited(existing, t, Stored(existing.Kind));
            if (result != null)
            {
                list.Add(result);
            }
        }

        // Kinds the file had no row for are added after the existing rows in this fixed order,
        // each from a blank row keeping DefaultKeep; Edited decides whether each is wanted.
        foreach (var kind in new[]
                     { BackupDestinationKind.Folder, BackupDestinationKind.GtServer, BackupDestinationKind.GoogleDrive, BackupDestinationKind.OneDrive })
        {
            if (!edited.Contains(kind))
            {
                // Stored reads the store file as it is now, not the copy loaded, so a drive token
                // renewed since loading is the one passed on.
                var result = Edited(new BackupDestinationSettings(kind, string.Empty, DefaultKeep), t, Stored(kind));
                if (result != null)
                {
                    list.Add(result);
                }
            }
        }
        return list;
    }

    /// <summary>The store file's current destination of a kind.</summary>
    private BackupDestinationSettings Stored(BackupDestinationKind kind) =>
        _store.Store.Backup.Destinations.FirstOrDefault(d => d.Kind == kind);

    /// <summary>One destination as the screen has it, or <c>null</c> when the screen does not choose it:
    /// GT's server when ticked, the folder when one is typed, the cloud drives as their fields say; any
    /// other kind is kept as it is.</summary>
    private static BackupDestinationSettings Edited(
        BackupDestinationSettings d, Typed t, BackupDestinationSettings stored) => d.Kind switch
    {
        BackupDestinationKind.GtServer => t.Gt ? d with { At = t.GtAt } : null,
        BackupDestinationKind.Folder => t.Folder.Length > 0
            ? d with { Path = t.Folder, Keep = t.Keep, At = t.FolderAt, Days = t.FolderDays }
            : null,
        BackupDestinationKind.GoogleDrive => t.Google.Apply(d, stored),
        BackupDestinationKind.OneDrive => t.OneDrive.Apply(d, stored),
        _ => d
    };

    /// <summary>The store settings with the cloud drives' sealed tokens removed, so two copies can be
    /// compared without them.</summary>
    internal static StoreSettings WithoutSealedTokens(StoreSettings s) =>
        s with
        {
            Backup = s.Backup with
            {
                Destinations = [.. s.Backup.Destinations.Select(d => d with { SealedToken = null })]
            }
        };

    /// <summary>The drives' connect lines: how to connect, or why the drive is switched off.</summary>
    public string GoogleConnectText => ConnectText(CloudProvider.Google);
    public string OneDriveConnectText => ConnectText(CloudProvider.Microsoft);

    private string ConnectText(CloudProvider provider)
    {
        return Clouds?.App(provider) != null
            ? $"Connect {(provider == CloudProvider.Google ? "Google Drive" : "OneDrive")} - sign in with your own account (Alt+{(provider == CloudProvider.Google ? "G" : "O")})."
            : CloudDrives.SwitchedOff(provider);
    }

    public string StatusText => _desk.Status.StatusBar(_clock.Now);

    public bool StatusWarning => _desk.Status.Warning(_clock.Now);

    public string StatusSymbol => SaleViewModel.StatusSymbol(!StatusWarning);

    public string LastRunText => _desk.Status.LastRun is { } last
        ? $"Last backup on this register: {last.At.ToString("d MMM", CultureInfo.InvariantCulture)}, {ShopCoverage.Time(last.At)} - {last.Describe()}."
        : "No backup has been taken on this register yet.";

    public string LastTestText => _desk.Status.LastTest is { } last
        ? $"Last test restore on this register: {last.At.ToString("d MMM", CultureInfo.InvariantCulture)}, {ShopCoverage.Time(last.At)} - {last.Describe()}."
        : "No test restore has been done on this register yet.";

    public string NextDueText => _desk.Status.NextDueAt is { } due
        ? $"Next daily backup: {(BusinessDate.Of(due) == BusinessDate.Of(_clock.Now) ? "today" : due.ToString("ddd d MMM", CultureInfo.InvariantCulture))}" +
          $", {ShopCoverage.Time(due)}, by the main register."
        : string.Empty;

    /// <summary>
    /// The demonstration desk gets its own line; any other desk that can't back up names the other
    /// register.
    /// </summary>
    public string CannotBackUpText => _desk.CanBackUp
        ? string.Empty
        : _desk is NoBackupDesk
            ? "The demonstration keeps nothing, so it has no backups: this section is for a register on its database."
            : $"This register can't take a backup yet - take it on {_otherRegister()}.";

    public void RefreshStatus()
    {
        foreach (var name in new[]
                 {
                     nameof(StatusText), nameof(StatusWarning), nameof(StatusSymbol), nameof(LastRunText),
                     nameof(LastTestText), nameof(NextDueText), nameof(CannotBackUpText),
                     nameof(GoogleConnectText), nameof(OneDriveConnectText), nameof(OwnerLockText)
                 })
        {
            OnPropertyChanged(name);
        }
        // Only the commands whose can-run depends on the desk are re-asked here; the others depend
        // on Busy, CanEdit or Records.
        BackUpNowCommand.NotifyCanExecuteChanged();
        RecoveryKeyCommand.NotifyCanExecuteChanged();
        PrintRecoveryKeyCommand.NotifyCanExecuteChanged();
        TestRestoreCommand.NotifyCanExecuteChanged();
        WizardCommand.NotifyCanExecuteChanged();
        LockForOwnerCommand.NotifyCanExecuteChanged();
    }

    // ---- fields ---------------------------------------------------------------------------------

    /// <summary>On — the automatic daily backup.</summary>
    [ObservableProperty] private bool _on;

    /// <summary>GT's off-site copy (included in the subscription).</summary>
    [ObservableProperty] private bool _toGtServer;

    /// <summary>The folder to back up to — a USB drive or a network share (blank for none).</summary>
    [ObservableProperty] private string _folderPath;

    /// <summary>Keep, as text — how many recent backups the folder keeps.</summary>
    [ObservableProperty] private string _keepText;

    /// <summary>GT's server's own time of day, as text — the daily time when blank.</summary>
    [ObservableProperty] private string _gtAtText;

    /// <summary>The folder's own time of day, as text — the daily time when blank.</summary>
    [ObservableProperty] private string _folderAtText;

    /// <summary>The folder's days, as text — blank means every day.</summary>
    [ObservableProperty] private string _folderDaysText;

    /// <summary>TestRestoreEveryDays, as text ("3"; 0 = never).</summary>
    [ObservableProperty] private string _testEveryDaysText;

    /// <summary>DailyAt, as text ("20:00").</summary>
    [ObservableProperty] private string _dailyAtText;

    /// <summary>WarnAfterHours, as text ("5").</summary>
    [ObservableProperty] private string _warnAfterHoursText;

    /// <summary>The result of Back up now / Test / … — an understandable message, never a stack trace.</summary>
    [ObservableProperty] public partial string Message { get; private set; }

    [ObservableProperty] public partial bool Busy { get; private set; }

    partial void OnBusyChanged(bool value)
    {
        // Every command's can-run includes Busy, so each is re-asked when it changes.
        foreach (var command in new[]
                 {
                     BackUpNowCommand, TestCommand, RecoveryKeyCommand, PrintRecoveryKeyCommand, TestRestoreCommand,
                     WizardCommand, ConnectGoogleCommand, ConnectOneDriveCommand, LockForOwnerCommand,
                     ExportRecordsCommand
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }

    // ---- injected delegates (registered once at the startup roots) ----

    /// <summary>Is THIS register one that can't sell? Then a backup by hand asks for the admin PIN.</summary>
    public Func<bool> Removed { get; init; } = () => false;

    /// <summary>The shop's own cloud sign-in; null where no drive can be connected (every connect then
    /// names the switch).</summary>
    public ICloudSignIn Clouds { get; init; }

    /// <summary>The folder the export offers when the backup folder is not there.</summary>
    public string ExportsFolder { get; init; } = ExportFolder.Default.Folder;

    /// <summary>The records for the export; null where there are none to export.</summary>
    public Func<IReadOnlyList<ShopRecordsFile>> Records { get; init; }

    /// <summary>Runs the export's read and write on a worker and waits for it.</summary>
    public Func<Action, Task> Background { get; init; } = RegisterServices.OnThreadPool;

    /// <summary>Waits one sign-in poll — handed to <see cref="CloudSignInViewModel"/>.</summary>
    public Func<TimeSpan, CancellationToken, Task> SignInWait { get; init; }

    /// <summary>Prints the recovery-key sheet on the report printer; null where there is none.</summary>
    public Func<ReportDocument, Task<DeviceResult>> Print { get; init; }

    /// <summary>What the screen has typed, read for <see cref="Destinations"/>.</summary>
    private sealed record Typed(bool Gt, TimeOnly? GtAt, string Folder, int Keep, TimeOnly? FolderAt,
        IReadOnlyList<DayOfWeek> FolderDays, CloudDriveFields.Typed Google, CloudDriveFields.Typed OneDrive);
}
