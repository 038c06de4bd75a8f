/*
 * Decides at launch what this process becomes, then runs it and arranges what follows it at exit.
 * It may hand over to another program and stand down: a launch kept under an old name, or an
 * installer that is running. It may run a one-shot command-line job that ends with an exit code.
 * Otherwise it opens a window: the sample or training register in a throwaway folder, or the real
 * register over its chosen data, with first-run setup before it when needed. Fields set during
 * startup are read at exit. OnExit stops background work, and once the dispatcher has finished,
 * AfterScreenStopped closes the data, releases the folder guard and starts whatever program comes
 * next.
 */
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using JalmeTia.App.Infrastructure;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Update;
using JalmeTia.Data;
using JalmeTia.Data.Issues;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.Sync;
using JalmeTia.Devices.Clock;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Keyboard;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Setup;
using JalmeTia.ViewModels.Sync;
using JalmeTia.ViewModels.Updates;
using Foreground = JalmeTia.App.Infrastructure.Foreground;
using LegacyLaunch = JalmeTia.Core.Install.LegacyLaunch;

namespace JalmeTia.App;

public partial class App : Application
{
    /// <summary>
    /// Exit code used only when the data folder is already held by another copy; the other refusals
    /// in this file exit with 2.
    /// </summary>
    public const int AlreadyRunningExitCode = 3;

    /// <summary>
    /// Set only by StartSample; when it is not null, AfterScreenStopped discards that folder after
    /// the screen has gone.
    /// </summary>
    private string? _sampleFolder;
    /// <summary>
    /// Snapshot of the shop's settings and users taken on Ctrl-T when training is asked; it reaches
    /// the next program's standard input only if _next says training.
    /// </summary>
    private TrainingStart? _trainingNext;

    /// <summary>The update checker itself: held to ask at exit whether an update is on its way.</summary>
    private IUpdateDesk? _updates;
    /// <summary>
    /// Launch command for the program started after this one, worked out in OnExit; null means
    /// nothing is started.
    /// </summary>
    private IReadOnlyList<string>? _startNext;
    /// <summary>
    /// Set only when DataSwitch.Apply returned a sync link; OnExit stops it once and clears it.
    /// </summary>
    private NetworkSyncLink? _link;
    /// <summary>
    /// Started from the window's first ContentRendered, after the sync link has been attached to
    /// the sale screen.
    /// </summary>
    private ViewerLink? _viewerLink;
    /// <summary>
    /// This field and the next are set only for a register activated on the site; both loops start
    /// after the first render, on the shared cancellation token.
    /// </summary>
    private LicenceCheckIn? _licenceCheckIn;
    private VendorPortalUploader? _vendorPortal;
    private LicenceDesk? _licenceDesk;
    /// <summary>
    /// Sends queued register events to the site; on a standing change it is also told to send at
    /// once.
    /// </summary>
    private RegisterEventSender? _siteEvents;
    /// <summary>
    /// Holds the one-program-per-data-folder claim; released in AfterScreenStopped, after the data
    /// are closed.
    /// </summary>
    private InstanceGuard? _instance;
    /// <summary>
    /// One cancellation source for every background loop started here, whatever it sends; OnExit
    /// cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _issueSender;
    private SiteClient? _site;
    /// <summary>
    /// Closes the after-pull work and then the database; invoked once after the dispatcher has shut
    /// down, then cleared.
    /// </summary>
    private Action? _closeDatabase;

    /// <summary>
    /// Collects what the program should become at exit (sample mode, starting over, back to the
    /// register), which ClosingProgram.Next turns into a launch command.
    /// </summary>
    private readonly NextStart _next = new();
    /// <summary>
    /// Messages from renaming old user folders; empty until OnStartup sets them, and written into
    /// the register's log by StartRegister.
    /// </summary>
    private IReadOnlyList<string> _userFoldersSaid = Array.Empty<string>();
    /// <summary>What the launch command said, for the next program this one starts.</summary>
    private string[] _ownArgs = [];

    /// <summary>
    /// The order matters: handing over to another program and standing down for an installer both
    /// come before anything holds files. Folder renaming comes before any code reads those folders.
    /// Each one-shot switch ends in its own Shutdown, and the register or sample opens only after
    /// the data choice, the folder guard and the site options have all been accepted.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Stops at once if the startup arguments are null.
        ArgumentNullException.ThrowIfNull(e);
        // A launch command kept from a register version that was renamed is
        // started instead, and the living program stands down.
        if (LegacyLaunch.Redirect(Environment.ProcessPath, File.Exists) is { } living)
        {
            // The live program gets the raw launch arguments unchanged and runs from its own
            // folder.
            var handTo = new System.Diagnostics.ProcessStartInfo(living)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(living)!,
            };
            foreach (var kept in e.Args) handTo.ArgumentList.Add(kept);
            // Disposing the Process object releases only the handle; the started program keeps
            // running after this one shuts down with exit code 0.
            using (var taken = System.Diagnostics.Process.Start(handTo))
                Foreground.HandTo(taken);
            Shutdown();
            return;
        }
        // The installer is updating while this program lives inside the folder
        // it must replace: the program stands down before it holds anything.
        if (UpdateInstalling.Now())
        {
            // Explicit mode so that only the Shutdown call below ends this run.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            UpdateInstalling.Tell(e.Args);
            Shutdown(UpdateInstalling.ExitCode);
            return;
        }
        // The first part holds the switches this program acts on. The second part goes to
        // StartSample as the command that leads back to the register.
        var (args, platform) = ProgramSwitches.Split(e.Args);
        // Kept so that a restart, sample mode or starting over can relaunch with the same
        // switches.
        _ownArgs = args;
        WindowTitles.Demo = args.Contains("--demo");
        // Folders kept under older names are settled before any code reads them.
        try { _userFoldersSaid = UserFolders.Settle(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Threading.WaitHandleCannotBeOpenedException)
        { _userFoldersSaid = ["this Windows user's folders under the old names were not checked: " + ex.Message]; }
        // Installed after folder settling and before any job below runs.
        LastResort.Install(this, args);
        base.OnStartup(e);
        AltCodes.Block();
        // Checks the raw arguments rather than the split ones; a refused pairing of switches is
        // reported through Tell and ends with exit code 2.
        if (ProgramSwitches.Refusal(e.Args, BuildFlavour.DeveloperSwitches) is { } refusedTogether)
        {
            Tell(e.Args, refusedTogether, "Corvel-Mall-Manager");
            Shutdown(2);
            return;
        }
        // Needs an output path after the switch. The four lines written there are the state, the
        // detail, the last sync as a round-trip timestamp and the warning; only a Stale state
        // exits with 1.
        if (args.Length > 1 && args[0] == "--clock-check")
        {
            var status = new WindowsClockSyncCheck(() => DateTimeOffset.Now).Check();
            File.WriteAllText(args[1], $"{status.State}\n{status.Detail}\n{status.LastSync:O}\n{status.Warning}\n");
            Shutdown(status.State == ClockSyncState.Stale ? 1 : 0);
            return;
        }
        // The forgotten admin PIN is set again only on the site's word, so this
        // path talks to it and nothing else starts.
        if (args.Length > 0 && args[0] == "--reset-admin-pin")
        {
            // Even this job takes the folder guard, so it cannot run beside a live register on the
            // same data; on false the guard has already shut down.
            if (!TakeInstanceGuard(args)) return;
            // Both files are null when the data choice is refused.
            var (resetStore, resetLog) = RegisterFiles(args);
            var resetDialogs = new WindowDialogService();
            var resetServices = RegisterServices.Simulated(resetDialogs,
                credentialStore: resetStore,
                securityLog: resetLog);
            // Stays null when DataSwitch.Apply returns no database; that case is refused below.
            SqliteStores? resetDatabase = null;
            try
            {
                (resetServices, resetDatabase) = DataSwitch.Apply(resetServices, args);
            }
            catch (IOException ioEx)
            {
                // An unreadable data folder is reported with its own message and exit code 2.
                MessageBox.Show(ioEx.Message, WindowTitles.For("Corvel-Mall-Manager"));
                Shutdown(2);
                return;
            }
            if (resetDatabase is null
                || ShopSetup.ActivationOf(resetDatabase.Database) is not { StandIn: false, }
                || !resetServices.Licence.Held)
            {
                resetDatabase?.Dispose();
                MessageBox.Show("A forgotten admin PIN is set again on Corvel's site's word: this needs a register activated on Corvel's site, and the internet. Nothing was changed.",
                    WindowTitles.For("Corvel-Mall-Manager"));
                Shutdown(2);
                return;
            }
            // No main window exists on this path, so the run ends only when the flow calls
            // Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var resetSite = resetServices.SiteClient(SiteOptionsFrom(args));
            var resetDesk = new PinResetDesk(resetSite, resetServices.RegisterKey, resetServices.Licence,
                () => resetServices.Clock.Now);
            LastResort.Run(Dispatcher, "--reset-admin-pin", async () =>
            {
                var withWord = false;
                try
                {
                    // True only when the site gave its word; the PIN lock is cleared only in that
                    // case.
                    withWord = await PinResetFlow.RunAsync(resetDesk, resetServices.Pins, resetDialogs, () => resetServices.Clock.Now);
                    if (withWord) resetServices.Pins.ClearLockAfterGtReset();
                }
                finally
                {
                    // Site and database are disposed even when the flow throws. In that case the
                    // Shutdown after this block is skipped and the outcome is left to
                    // LastResort.Run.
                    resetSite.Dispose();
                    resetDatabase.Dispose();
                }
                Shutdown(withWord ? 0 : 1);
            });
            return;
        }

        // The exit code is whatever the print test returns.
        if (args.Length > 1 && args[0] == "--print-test")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            LastResort.Run(Dispatcher, "--print-test", async () => Shutdown(await PrintTest.RunAsync(args)));
            return;
        }

        if (args.Length > 1 && args[0] == "--secret-selftest")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The self-test is queued on the dispatcher, so it runs once the message loop has
            // started; its result becomes the exit code.
            Dispatcher.InvokeAsync(() => Shutdown(SecretSelfTest.Run(args[1])));
            return;
        }

        if (args.Length > 1 && args[0] == "--tpm-selftest")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.InvokeAsync(() => Shutdown(TpmSelfTest.Run(args[1])));
            return;
        }

        if (args.Length > 1 && args[0] == "--data-check")
        {
            // Runs synchronously here, before any window or guard exists.
            Shutdown(DataCheck.Run(args));
            return;
        }

        // Where the data are kept: a refused choice is answered with its own message.
        DataSelection selection;
        try
        {
            // Throws ArgumentException for a refused data choice, whose message is shown as given.
            selection = DataSwitch.Selection(args);
        }
        catch (ArgumentException refused)
        {
            MessageBox.Show(refused.Message, WindowTitles.For("Corvel-Mall-Manager - data"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // A second program on the same data folder could only queue changes nobody reads.
        if (!TakeInstanceGuard(args)) return;

        // Only the default location is created here; other locations are used as selected.
        if (selection.IsDefaultLocation)
            try { Directory.CreateDirectory(DataSelection.DefaultFolder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show($"The register's data folder {DataSelection.DefaultFolder} could not be made: {ex.Message}\n\nInstall the program again, or ask Corvel.",
                    WindowTitles.For("Corvel-Mall-Manager - data"), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(2);
                return;
            }

        SiteOptions site;
        // A refused site address also throws ArgumentException and ends the run with 2.
        try { site = SiteOptionsFrom(args); }
        catch (ArgumentException refused)
        {
            MessageBox.Show(refused.Message, WindowTitles.For("Corvel-Mall-Manager - Corvel's site"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // In-memory data always means the sample register; --training asks for the shop's people
        // to be handed over.
        if (selection.Backend == DataBackend.InMemory)
        {
            StartSample(platform, args.Contains("--training"));
            return;
        }

        // A machine that has never had its register's data runs the setup
        // first, and the register opens in the same run.
        if (FirstRun.Needed(selection))
        {
            // While setup runs there is no main window, so explicit mode keeps the run alive. It
            // goes back to closing with the main window before any register window is opened.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            LastResort.Run(Dispatcher, "First run", async () =>
            {
                var setup = await FirstRunSetup.RunAsync(selection.Path, args, site);
                if (setup is null)
                {
                    // A null result means setup ended without a choice, and the run exits with 0.
                    Shutdown(0);
                    return;
                }
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                if (setup.Chosen == SetupChoice.SampleData)
                {
                    // Sample data chosen during setup opens without a command back to the register
                    // and without training.
                    StartSample(null, false);
                    return;
                }
                StartRegister(args);
            });
        }
        else
            StartRegister(args);
    }

    /// <summary>The sample register, in its own folder, discarded at exit.
    /// Training starts the same way, with the shop's people and settings
    /// handed over, or plain sample data when they are not.</summary>
    private void StartSample(string[]? backToRegister, bool training)
    {
        // Every sample run, training included, is titled as a demo.
        WindowTitles.Demo = true;
        // Input is read only when training was asked; null means it did not arrive, and plain
        // sample data follows.
        var input = training ? ReadTrainingStart() : null;
        if (training && input is null)
            MessageBox.Show("Training starts from a register's Ctrl-T, which "
                            + "hands it the shop's people and settings - they "
                            + "did not arrive. Opening plain sample data "
                            + "instead.", WindowTitles.For("Corvel-Mall-Manager - training"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        // A fresh folder for each sample run, discarded by AfterScreenStopped.
        _sampleFolder = SampleSession.NewFolder();
        // Records the command that returns to the register; null when there is none.
        _next.CameFromRegister(backToRegister);
        var dialogs = new WindowDialogService();
        var clock = new SystemClock();
        var preferences = new FileDisplayPreferencesStore();
        var services = SampleSession.Compose(dialogs, _sampleFolder, clock, preferences,
            new WavSoundPlayer(), new WpfDocumentRenderer(), new ExplorerFolderOpener(),
            training: input);
        // Swaps the Windows-specific pieces into the composed record; StartRegister applies the
        // same set.
        services = services with
        {
            ClockSync = new WindowsClockSyncCheck(() => clock.Now),
            HotKeys = new WindowsHotKeyCheck(),
            Errors = LastResort.Log,
            AskOpeningFloat = true,
            Desktop = new WindowsDesktop(),
            Pictures = new WindowsPictureSource(),
            ReceiptLook = new WindowsReceiptLookSource(),
        };
        var sale = new SaleViewModel(services);
        // The sample run starts only the issue sender and, if present, mail on its token; neither
        // task is awaited.
        _issueSender = new CancellationTokenSource();
        services.Issues.Sender.RunAsync(_issueSender.Token);
        services.Mail?.RunAsync(_issueSender.Token);
        new ThemeManager(Resources, sale.Display).FollowWindows();
        FocusRing.Enable();
        var mainWindow = new MainWindow(sale);
        WindowPlacementKeeper.Attach(mainWindow);
        // Dialogs are owned by the main window and follow the display scale live.
        dialogs.Owner = mainWindow;
        dialogs.Scale = () => sale.Display.Scale;
        MainWindow = mainWindow;
        // Booting waits for the first render, so the window is on screen before the sale loads.
        mainWindow.ContentRendered += async (_, _) => await sale.BootAsync();
        mainWindow.Show();
    }

    /// <summary>The shop's people and settings, read from the register that
    /// passed them. Ten seconds is ample for what arrives: a form that does
    /// not arrive in time opens plain sample data like any other failure.</summary>
    private static TrainingStart? ReadTrainingStart()
    {
        try
        {
            // Standard input is read on the thread pool so that the UI thread waits at most ten
            // seconds.
            var read = Task.Run(() =>
            {
                using var input = Console.OpenStandardInput();
                return TrainingStart.ReadFrom(input);
            });
            // Wait returns false on a timeout, giving null. A fault inside ReadFrom comes out of
            // Wait as an AggregateException, which is caught below.
            return read.Wait(TimeSpan.FromSeconds(10)) ? read.Result : null;
        }
        catch (Exception ex) when (ex is IOException or AggregateException or UnauthorizedAccessException)
        {
            // Every caught failure is logged and gives null, the same as no input.
            LastResort.Log.Write("Training", "The shop's people and settings could not be read for "
                + "training; plain sample data opens instead.", ex);
            return null;
        }
    }

    /// <summary>
    /// The register key could not be opened: the register waits and says how
    /// it stands until the key is opened or set aside.
    /// </summary>
    /// <returns>True once the key was opened and the register may start.</returns>
    private bool KeyNotOpened(RegisterKeyStop stop, RegisterServices services)
    {
        // Explicit mode stops the app from ending when a dialog window closes while the register
        // has no main window yet; the finally block restores the earlier mode.
        var previousMode = ShutdownMode;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Security settings and the station name are read through delegates at the moment they are
        // used, not copied here.
        var vault = RegisterKeyNotOpenedFlow.VaultAtTheStop(services.Pins, stop.Stores.Users,
            oneSharedAdminPin: () => stop.Stores.Settings.Store.Security.OneSharedAdminPin,
            lockThreshold: () => stop.Stores.Settings.Store.Security.LockAfterWrongPins,
            loginName: () => stop.Stores.Settings.Station.StationName);
        try
        {
            // Setting the key aside and recording a security event, stamped with the station name,
            // are handed in as callbacks. Whether store data exist is passed along too.
            var started = RegisterKeyNotOpenedFlow.RunAsync(stop.Keyring, vault, services.Dialogs,
                stop.Words, () => DataSwitch.SetKeyAside(stop, services.Clock.Now),
                (what) => services.SecurityLog.Record(new SecurityEvent(
                    services.Clock.Now, stop.Stores.Settings.Station.StationName, what)),
                hasStoreData: stop.Stores.Database.Hold is not null);
            // The caller is synchronous, inside DataSwitch.Apply, so a nested dispatcher frame
            // keeps dialogs working. The continuation ends the frame when the flow finishes; a
            // flow that has already finished skips the frame.
            if (!started.IsCompleted)
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                started.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            // GetResult rethrows a failure from the flow without wrapping it in an
            // AggregateException.
            return started.GetAwaiter().GetResult();
        }
        finally
        {
            ShutdownMode = previousMode;
        }
    }

    private void StartRegister(string[] args)
    {
        var dialogs = new WindowDialogService();
        var clock = new SystemClock();
        var log = new ActivityLog(() => clock.Now);
        // Issue reports start on the simulated channel in Documents; an activated register
        // switches them to the site channel below.
        var issues = new IssueDesk(new IssueQueue(IssueQueue.DefaultFolder),
            new SimulatedIssueChannel(SimulatedIssueChannel.DocumentsFolder, () => clock.Now),
            clock, log: log);
        issues.Sender.Errors = LastResort.Log;
        var printSystem = new WindowsPrintSystem();
        // Both are null when the data choice was refused; RegisterServices receives them as they
        // are.
        var (credentialStore, securityLog) = RegisterFiles(args);
        var services = RegisterServices.Simulated(
            dialogs, clock, settingsStore: new FileDisplayPreferencesStore(), soundPlayer: new WavSoundPlayer(),
            spaceCheck: true,
            device: new SimulatedDeviceContext(SimulatedDeviceContext.DocumentsFolder,
                new WpfDocumentRenderer(), () => DateTimeOffset.Now),
            folderOpener: new ExplorerFolderOpener(), developerOptionsAvailable: true,
            credentialStore: credentialStore,
            issues: issues, log: log,
            install: PrintTest.RealPrinters(printSystem),
            installedPrinters: printSystem,
            securityLog: securityLog,
            developerOptions: ProgramSwitches.DeveloperOptionsForced(args, BuildFlavour.DeveloperSwitches),
            registerLog: PrintTest.RegisterLog);
        // One line per switch this build ignored, so the log says what this
        // process acted on.
        foreach (var name in ProgramSwitches.Ignored(
                     Environment.GetEnvironmentVariable, BuildFlavour.DeveloperSwitches))
            log.Write("Licence", ProgramSwitches.IgnoredLine(name));
        // One sentence per switch that was renamed, so a switch that seemed to
        // stop working is not a mystery.
        foreach (var line in ProgramSwitches.RenamedLines(Environment.GetEnvironmentVariable,
                     BuildFlavour.DeveloperSwitches))
            log.Write("Licence", line);
        // What the folder-name settling said, into the same log.
        foreach (var saidAboutFolder in _userFoldersSaid)
            log.Write("Settings", "Renamed folders: " + saidAboutFolder);
        SqliteStores? database = null;
        NetworkSyncLink? link = null;
        try
        {
            // The callback keeps the services as they were before Apply, whatever the tuple
            // assignment puts in the variable afterwards.
            var before = services;
            (services, database, link) = DataSwitch.Apply(services, args, startSync: true,
                whenKeyNotOpened: stop => KeyNotOpened(stop, before));
            if (database is not null)
            {
                // Captured now, so the close action disposes this after-pull instance first and
                // then the database.
                var afterPull = services.AfterPull;
                _closeDatabase = () =>
                {
                    afterPull?.Dispose();
                    database.Dispose();
                };
            }
        }
        catch (RegisterKeyNotOpenedException stop) when (stop.Said)
        {
            Shutdown(2);
            return;
        }
        catch (Exception ex) when (ex is ArgumentException or DatabaseIntegrityException or IOException or System.Data.Common.DbException)
        {
            MessageBox.Show(ex.Message, WindowTitles.For("Corvel-Mall-Manager - data"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // A register without a database has no lookup to turn returns on, so
        // returns are allowed there.
        if (database is null && !services.Settings.Store.AllowReturns)
            services.Settings.Store = services.Settings.Store with { AllowReturns = true };

        // Only a register activated on the site talks to it.
        if (database is not null
            && ShopSetup.ActivationOf(database.Database) is { StandIn: false })
        {
            // The site client is disposed in OnExit.
            _site = services.SiteClient(SiteOptionsFrom(args));
            issues.UseChannel(new SiteIssueChannel(_site, services.RegisterKey, () => issues.Scrubber));
            log.Write("Issue report", $"issue reports go to {issues.Channel.Name}");
            // Events are queued in the selected data folder, or in the default folder when the
            // selection names none.
            var eventQueue = new RegisterEventQueue(RegisterEventQueue.In(
                DataSwitch.Selection(args).DataFolder ?? DataSelection.DefaultFolder));
            var settings = services.Settings;
            // The register number is read through a delegate, so a renumbered station is picked up
            // on each send.
            _siteEvents = new RegisterEventSender(eventQueue, new SiteRegisterChannel(_site, services.RegisterKey), clock,
                services.Registers.Current, () => settings.Station.RegisterNumber, log) { Errors = LastResort.Log };
            services = services with { SiteEvents = _siteEvents, SiteActivation = new SiteActivation(_site,
                TrustedLicenceKeys.ForThisBuild()) };
            _licenceCheckIn = services.LicenceCheckIn(_site);
            services = services with { CheckIn = _licenceCheckIn };
            // These delegates capture the services variable, not its value, so they read the
            // record after its later reassignments, including the Windows pieces added below.
            _vendorPortal = new VendorPortalUploader(
                new VendorPortalSource(
                    () => services.Settings.Store, () => services.Dealers.Search(string.Empty), () => services.Sales.Completed,
                    () => services.Corrections.All(), () => services.DealerBook, services.VendorPortalStore,
                    () => services.Health.Role.IsMain, () => (services.Settings.Station.RegisterNumber,
                        services.Settings.Station.StationName),
                    services.Form1099Issues)
                { Trust = () => RegisterServices.SiteTrust(services.Licence), W9Keys = services.VendorW9Keys,
                    Secrets = services.Secrets, RecordSecurity = what => services.RecordSecurity(what),
                    ConflictAnswers = () => services.Conflicts?.Decisions() ?? [] },
                new SiteVendorPortalChannel(_site, services.RegisterKey), clock, services.RegisterKey.Identity.Fingerprint, log);
            // Lets the rest of the program reach the uploader through services.
            services = services with { VendorPortal = _vendorPortal };
            // the admin PIN's own reset route
            if (services.Authorization is PinAuthorization pinAuthorization)
                pinAuthorization.PinReset = new PinResetDesk(_site, services.RegisterKey, services.Licence,
                    () => clock.Now);
        }

        // Added last, so every earlier with-expression keeps these Windows pieces.
        services = services with
        {
            ClockSync = new WindowsClockSyncCheck(() => clock.Now),
            HotKeys = new WindowsHotKeyCheck(),
            Errors = LastResort.Log,
            AskOpeningFloat = true,
            Desktop = new WindowsDesktop(),
            Pictures = new WindowsPictureSource(),
            ReceiptLook = new WindowsReceiptLookSource(),
        };
        // Built from the final services record, after every replacement above.
        var sale = new SaleViewModel(services);
        // Ctrl-T: this run closes and the sample starts after it, with the
        // shop's people and settings when training was asked.
        sale.SampleModeRequested += (_, _) =>
        {
            // The snapshot is taken at the moment Ctrl-T is pressed. Without training,
            // _trainingNext is null and sample mode starts without the shop's people.
            _trainingNext = sale.TrainingAsked
                ? TrainingStart.From(services.Settings.Store, services.Pins.UserStore.All())
                : null;
            _next.SampleMode(_ownArgs, training: _trainingNext is not null);
        };
        // Both start-over paths hand the restart command and this run's own switches to _next.
        sale.Hold.StartedOver += (_, _) => _next.StartOver(sale.Hold.StartsAgain, _ownArgs);
        sale.StartedOver += (_, _) => _next.StartOver(sale.StartsAgain, _ownArgs);
        // Kept so OnExit can ask whether an update is on its way.
        _updates = services.Updates;
        // Each loop below is started without being awaited and runs until OnExit cancels this
        // source.
        _issueSender = new CancellationTokenSource();
        issues.Sender.RunAsync(_issueSender.Token);
        _siteEvents?.RunAsync(_issueSender.Token);
        (services.Backup as BackupService)?.RunAsync(_issueSender.Token);
        // The automatic mail runs only when a mail service exists.
        if (services.Mail is { } mail)
        {
            mail.RunAsync(_issueSender.Token);
            services.AutomaticMail.RunAsync(services, _issueSender.Token);
        }
        new ThemeManager(Resources, sale.Display).FollowWindows();
        FocusRing.Enable();
        MainWindow mainWindow = new MainWindow(sale);
        WindowPlacementKeeper.Attach(mainWindow);
        dialogs.Owner = mainWindow;
        dialogs.Scale = () => sale.Display.Scale;
        MainWindow = mainWindow;
        // Without a sync link there is no network attachment and no viewer link.
        if (link is not null)
        {
            _link = link;
            RegisterNetwork.Attach(link, sale, Dispatcher);
            _viewerLink = new ViewerLink(sale, () => RegisterNetwork.StartAsync(link, sale.Services),
                link.StopAsync, line => log.Write("Sync", line));
        }
        // When this register stops being ruled out, what waited is sent at once.
        var standing = services.Standing;
        // Copied so the handler sees this sender even if the field changes later.
        var siteEventsNow = _siteEvents;
        // For example, ruled out at start: a Changed event that clears Current sends everything at
        // once, then this becomes false, so a second clearing event sends nothing.
        var couldNotSell = standing.Current is not null;
        // The event is moved onto the UI thread, and nothing is sent once cancellation has begun
        // at exit.
        standing.Changed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            var ruledOut = standing.Current is not null;
            if (couldNotSell && !ruledOut && _issueSender is { IsCancellationRequested: false })
            {
                issues.Sender.SendAllNowAsync(_issueSender.Token);
                siteEventsNow?.SendAllNowAsync(_issueSender.Token);
            }
            couldNotSell = ruledOut;
        });
        _licenceDesk = services.Licence;
        // The licence loop starts before the window is shown, unlike the check-in and the vendor
        // portal.
        _licenceDesk.RunAsync(_issueSender.Token);
        mainWindow.ContentRendered += async (_, _) =>
        {
            // The viewer link is awaited before the other loops start.
            if (_viewerLink is not null)
                await _viewerLink.StartAsync();
            if (_licenceCheckIn is not null)
                _licenceCheckIn.RunAsync(_issueSender.Token);
            if (_vendorPortal is not null)
                _vendorPortal.RunAsync(_issueSender.Token);
            // offered now and once a minute after
            if (services.Updates is UpdateChecker updates
                && UpdatePolicy.Automatic(BuildFlavour.DeveloperSwitches,
                    UpdatePolicy.TestKey(BuildFlavour.DeveloperSwitches, Environment.GetEnvironmentVariable)))
            {
                LastResort.Updates = updates;
                var stuck = new StuckUpdateChecks();
                // Kicks the checker only when StuckUpdateChecks finds that the sale's stuck state
                // makes a check due at the current time.
                void KickIfDue() { if (stuck.Due(sale.StuckForUpdate, clock.Now)) updates.Kick(); }
                KickIfDue();
                updates.RunAsync(_issueSender.Token);
                sale.Update.RefreshAsync();
                var offerEachMinute = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMinutes(1) };
                // Every minute the stuck check runs first, then an update is offered if the sale
                // is idle.
                offerEachMinute.Tick += async (_, _) =>
                {
                    KickIfDue();
                    await sale.OfferUpdateIfIdleAsync();
                };
                offerEachMinute.Start();
                // Each minute timer in this handler is stopped on Exit.
                Exit += (_, _) => offerEachMinute.Stop();
            }
            // the work after a pull is kicked once a minute
            if (services.AfterPull is { } afterPull)
            {
                var kickEachMinute = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMinutes(1) };
                kickEachMinute.Tick += (_, _) => afterPull.Kick();
                kickEachMinute.Start();
                Exit += (_, _) => kickEachMinute.Stop();
            }
            if (services.KeyRolls is { } owedRolls)
                Exit += (_, _) => owedRolls.ForgetApproval();
            if (services.Conflicts is not null)
            {
                var askEachMinute = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMinutes(1) };
                askEachMinute.Tick += async (_, _) => await sale.AskAboutConflictsIfIdleAsync();
                askEachMinute.Start();
                Exit += (_, _) => askEachMinute.Stop();
            }
            // Any key pressed, click made or wheel turned in any window restarts
            // the quiet timer; once it runs out, the pop-ups waiting for an idle
            // moment are asked.
            var keysQuiet = new System.Windows.Threading.DispatcherTimer
                { Interval = SaleViewModel.QuietBeforePopUp + TimeSpan.FromMilliseconds(250) };
            keysQuiet.Tick += async (_, _) =>
            {
                // The timer stops itself, so each quiet spell asks once.
                keysQuiet.Stop();
                await sale.AskAboutConflictsIfIdleAsync();
                await sale.WarnOfOtherShopIfIdleAsync();
            };
            // Any activity counts as busy and restarts the quiet timer from zero.
            void KeptBusyAtTheCounter()
            {
                sale.NoteActivity();
                keysQuiet.Stop();
                keysQuiet.Start();
            }
            // Registered for every Window with handledEventsToo, so keys and clicks that controls
            // have already handled still count as activity.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
                new System.Windows.Input.KeyEventHandler((_, _) => KeptBusyAtTheCounter()), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent,
                new System.Windows.Input.MouseButtonEventHandler((_, _) => KeptBusyAtTheCounter()), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseWheelEvent,
                new System.Windows.Input.MouseWheelEventHandler((_, _) => KeptBusyAtTheCounter()), handledEventsToo: true);
            Exit += (_, _) => keysQuiet.Stop();
            // a paused hold is looked at every ten seconds while it stays paused
            if (sale.Hold.IsPaused)
            {
                // Runs only when the hold is paused at boot, and stops itself once the hold is no
                // longer paused.
                var lookAlone = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromSeconds(10) };
                lookAlone.Tick += async (_, _) =>
                {
                    if (!sale.Hold.IsPaused) lookAlone.Stop();
                    else await sale.Hold.CheckAloneAsync();
                };
                lookAlone.Start();
                Exit += (_, _) => lookAlone.Stop();
                // First check at once, without waiting ten seconds and without being awaited.
                sale.Hold.CheckAloneAsync();
            }
            // Booting comes last, after every timer and handler is in place.
            await sale.BootAsync();
        };
        mainWindow.Show();
    }

    /// <summary>The register's key and security log files; none when the data
    /// choice was refused, which is said where it happened.</summary>
    private static (FileCredentialStore? Keys, FileSecurityLog? Log) RegisterFiles(
        string[] args)
    {
        // Refusal gives nulls here; the message is shown where the data choice is read.
        try
        { return DataSwitch.Selection(args).RegisterFiles(); }
        catch (ArgumentException)
        { return (null, null); }
    }

    /// <summary>
    /// The site address can come from the GTMM_SITE_URL variable, filtered through the developer
    /// switches.
    /// </summary>
    private static SiteOptions SiteOptionsFrom(string[] args) =>
        SiteOptions.From(args, ProgramSwitches.Variable("GTMM_SITE_URL",
            Environment.GetEnvironmentVariable, BuildFlavour.DeveloperSwitches), BuildFlavour.DeveloperSwitches);

    private static void Tell(string[] args, string message, string title)
    {
        // Uses the path after --message-file. When the switch is last, as in ["--message-file"],
        // the index 0 plus 1 is not below the length 1, so a message box is shown instead.
        var messageFile = Array.IndexOf(args, "--message-file");
        var where = messageFile < 0 || messageFile + 1 >= args.Length ? null : args[messageFile + 1];
        if (where is not null)
        {
            File.WriteAllText(where, message + Environment.NewLine);
            return;
        }
        MessageBox.Show(message, WindowTitles.For(title), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// One register program per data folder: a second one on the same folder
    /// would queue changes the other never reads.
    /// </summary>
    private bool TakeInstanceGuard(string[] args)
    {
        string? folder;
        // A refused data choice returns true so that the caller reports it in its own way.
        try { folder = DataSwitch.Selection(args).DataFolder; }
        catch (ArgumentException) { return true; } // refused where it happened
        // No data folder means there is nothing to guard. A null from TryTake means another copy
        // holds the folder.
        if (folder is null || (_instance = InstanceGuard.TryTake(folder)) is not null)
            return true;
        var messageFile = Array.IndexOf(args, "--message-file");
        var where = messageFile < 0 || messageFile + 1 >= args.Length ? null : args[messageFile + 1];
        if (where is not null)
            File.WriteAllText(where, "Corvel-Mall-Manager is already running on this computer. "
                + "Switch to the copy that is open - it may be under another Windows login - rather than starting a second one." + Environment.NewLine);
        else
            MessageBox.Show(
                "Corvel-Mall-Manager is already running on this computer. "
                + "Switch to the copy that is open - it may be under another Windows login - rather than starting a second one.",
                WindowTitles.For("Corvel-Mall-Manager"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Callers must return on false; Shutdown is already queued.
        Shutdown(AlreadyRunningExitCode);
        return false;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The sync link stops before the next program and the token are dealt with.
        if (_link is not null)
        {
            RegisterNetwork.Stop(_link);
            _link = null;
        }
        // What the program started after this one gets: an update on its way,
        // the sample, or the register again.
        _startNext = ClosingProgram.Next(_next, _updates!, ex => LastResort.Log.Write("Closing",
            "Whether an update is on its way could not be read as the program closed; taken as none.", ex));
        // Cancelling ends every loop started on this token.
        _issueSender?.Cancel();
        _issueSender?.Dispose();
        _site?.Dispose();
        // A clock that cannot be saved is only logged; these failures never block closing.
        try { _licenceDesk?.SaveClock(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Data.Common.DbException or ObjectDisposedException or InvalidOperationException)
        { LastResort.Log.Write("Closing", "The licence's effective clock could not be saved as the program closed; it is rebuilt at the next start.", ex); }

        base.OnExit(e);
        // Once the dispatcher has shut down, the data and the hand-off follow.
        Dispatcher.ShutdownFinished += (_, _) => AfterScreenStopped();
    }

    /// <summary>The screen is gone: the data are closed, the sample folder is
    /// discarded, and the next program, if any, is started.</summary>
    private void AfterScreenStopped()
    {
        // The database closes before the guard is released, and the guard is released before the
        // next program starts, so that program can take the folder.
        _closeDatabase?.Invoke();
        _closeDatabase = null;
        _instance?.Dispose();
        _instance = null;
        if (_sampleFolder is { } folder)
            SampleSession.Discard(folder);
        if (_startNext is { } next)
            StartProgram(next, _next.Training ? _trainingNext : null);
    }

    /// <summary>
    /// The current program again, detached, with the given launch command.
    /// Training passes the shop's people and settings over the child's
    /// standard input.
    /// </summary>
    private static void StartProgram(IEnumerable<string> args, TrainingStart? input = null)
    {
        try
        {
            // An unknown program path throws here and is logged by the catch below.
            var again = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath
                                                                ?? throw new InvalidOperationException("The program's path is not known."))
            {
                UseShellExecute = false,
                RedirectStandardInput = input is not null
            };
            foreach (var a in args) again.ArgumentList.Add(a);
            // Disposing releases only this process's handle; the child keeps running.
            using var child = System.Diagnostics.Process.Start(again);
            Foreground.HandTo(child);
            if (input is not null && child is not null)
            {
                // Closing the stream gives the child's reader its end of input.
                input.WriteTo(child.StandardInput.BaseStream);
                child.StandardInput.Close();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
            or IOException)
        { LastResort.Log.Write("Closing",
            "The program could not be started again (sample mode, or the register after it).", ex); }
    }
}
