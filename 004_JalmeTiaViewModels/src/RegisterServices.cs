using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.Data.Activity;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Backup.Cloud;
using JalmeTia.Data.Email;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Issues;
using JalmeTia.Data.Security;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.Devices;
using JalmeTia.Devices.Clock;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Keyboard;
using JalmeTia.Devices.Payments;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels;

/// <summary>
/// Everything a register's screens work with: its stores, its desks, its devices and the
/// seams to the computer it runs on. Built whole by <see cref="Simulated"/> over memory;
/// <see cref="DatabaseServices.OnDatabase"/> and the shell copy it with their own parts in
/// place. The books and desks that only read the stores are made from them on each read, so
/// a copy with other stores reads those.
/// </summary>
public sealed record RegisterServices
{
    // The computer and the people at it.
    public required IDialogService Dialogs { get; init; }
    public required IClock Clock { get; init; }
    public required ActivityLog Log { get; init; }
    public required ISecurityLog SecurityLog { get; init; }
    /// <summary>Where an unexpected failure is written down in full; none in a bare host.</summary>
    public IErrorLog? Errors { get; init; }
    public required IssueDesk Issues { get; init; }
    public required CompanyKeyring Secrets { get; init; }
    public required PinVault Pins { get; init; }
    public required PinAuthorization Authorization { get; init; }
    public required ISettingsStore Settings { get; init; }
    public required IDisplayPreferencesStore DisplayPreferences { get; init; }
    public required IUserDisplayRepository UserDisplays { get; init; }
    public required ISoundPlayer SoundPlayer { get; init; }
    public required IDeviceHub Devices { get; init; }
    public required DeviceCatalog Catalog { get; init; }
    public required IInstalledPrinters Printers { get; init; }
    public IFolderOpener Folders { get; init; } = new NoFolderOpener();
    public IDesktop Desktop { get; init; } = new NoDesktop();
    public IPictureSource Pictures { get; init; } = new NoPictureSource();
    public IReceiptLookSource? ReceiptLook { get; init; }
    public required IClockSyncCheck ClockSync { get; init; }
    public required IHotKeyCheck HotKeys { get; init; }
    public ExportFolder Exports { get; init; } = ExportFolder.Default;
    public CounterNotices Notices { get; init; } = new();
    public required UnresolvedCardAttempts UnresolvedCards { get; init; }
    /// <summary>Runs work off the screen's thread and waits for it.</summary>
    public Func<Action, Task> Background { get; init; } = OnThreadPool;

    // What the register is.
    public bool SampleMode { get; init; }
    public bool TrainingMode { get; init; }
    /// <summary>Whether the register asks for the day's opening float by itself.</summary>
    public bool AskOpeningFloat { get; init; }
    /// <summary>Whether this build offers the developer options at all.</summary>
    public bool DeveloperOptionsAvailable { get; init; }
    /// <summary>Whether the developer options are on whatever the station's setting says.</summary>
    public bool DeveloperOptionsForced { get; init; }

    /// <summary>Whether the developer options are on now: offered, and forced or switched on at this station.</summary>
    public bool DeveloperOptionsOn => DeveloperOptionsAvailable && (DeveloperOptionsForced || Settings.Station.DeveloperOptions);

    /// <summary>Whether this is the shop's only register in use.</summary>
    public bool OnlyRegister => Registers.Current().InUse.Count() <= 1;

    /// <summary>How many characters the receipt printer fits on a line.</summary>
    public int ReceiptWidth => Devices.ReceiptPrinter.CharactersPerLine;

    // The shop's records.
    public required IDealerRepository Dealers { get; init; }
    public required IItemTypeRepository ItemTypes { get; init; }
    public required IDealerSaleRepository DealerSales { get; init; }
    public required ICustomerRepository Customers { get; init; }
    public required ISaleRepository Sales { get; init; }
    public required ISuspendedInvoiceRepository Suspended { get; init; }
    public required ICorrectionRepository Corrections { get; init; }
    public required IZReportRepository ZReports { get; init; }
    public required ICommissionHistoryRepository CommissionHistory { get; init; }
    public required IDrawerCountRepository DrawerCounts { get; init; }
    public required IEndOfDayRepository EndOfDays { get; init; }
    public required IVendorPortalStore VendorPortalStore { get; init; }
    public required IForm1099IssueStore Form1099Issues { get; init; }
    public required ITimeClockStore TimeClockStore { get; init; }
    public required ICardAttemptStore CardAttempts { get; init; }
    public VendorW9Keys? VendorW9Keys { get; init; }
    public required IBoothRepository Booths { get; init; }
    public required IDealerAccountRepository DealerAccounts { get; init; }
    public required ICheckRegisterRepository Checks { get; init; }
    public required IJobClaimRepository JobClaims { get; init; }
    public required IRegisterListRepository Registers { get; init; }
    public required IStoredValueRepository StoredValue { get; init; }
    public required ILayawayRepository Layaways { get; init; }
    /// <summary>Where the activity screen reads the register's history.</summary>
    public IReadOnlyList<IActivitySource> ActivitySources { get; init; } = [];

    // The books over the records.
    public DealerAccountBook DealerBook => new(DealerAccounts, Booths, Sales, Dealers, Corrections,
        () => Settings.Store, Checks, CommissionHistory, EndOfDays.Locks)
    {
        HeldChecks = code => HeldByConflict(HoldKind.VendorChecks, Dealer.NormaliseCode(code))!,
    };
    public StoredValueBook StoredValueBook => new(Sales, StoredValue, () => Settings.Store, EndOfDays.Locks);
    public LayawayBook LayawayBook => new(Layaways, Sales, () => Settings.Store, EndOfDays.Locks);
    public BoothBook BoothBook => new(Booths, Dealers, Log);
    public TimeClockDesk TimeClock => new(TimeClockStore, Pins, () => Clock.Now,
        () => (Settings.Station.RegisterNumber, Settings.Station.StationName), () => Settings.Store.TimeClock,
        Log, RecordSecurity, Pins.Iterations, Secrets);
    public VendorPortalDesk VendorPortalDesk => new(VendorPortalStore, Dealers, () => Clock.Now,
        () => Settings.Station.RegisterNumber, Log, VendorPortal is { } portal ? portal.Kick : null);
    public AutomaticJobs AutomaticJobs => new(JobClaims, () => Health.Role, () => Clock.Now,
        () => Settings.Station.StationName, Log);
    /// <summary>The registers page's desk; what it changes goes to the site with the register's events.</summary>
    public RegisterDesk RegisterDesk => new(Registers, Pairing, () => Settings.Station.RegisterNumber, () => Clock.Now,
        SiteEvents is { } events ? events.Enqueue : null);

    // The other registers.
    public required ISyncProgress SyncProgress { get; init; }
    public required IPeerHeartbeats Peers { get; init; }
    public required IRegisterLink OtherRegister { get; init; }
    public required IPairingLink Pairing { get; init; }
    public IEditLeases Leases { get; init; } = NoEditLeases.Instance;
    public IRegisterRestore? Restore { get; init; }
    public Func<IReadOnlyList<IBackupSource>>? RestoreSources { get; init; }
    /// <summary>Pulls from one register: whether this one caught up, or null when it cannot be reached.</summary>
    public Func<int, bool?>? FinalSync { get; init; }
    public ConflictDesk? Conflicts { get; init; }
    public AfterPullWork? AfterPull { get; init; }
    public KeyRollDesk? KeyRolls { get; init; }
    public LinkWatch? LinkWatch { get; init; }
    public Func<IReadOnlyList<PeerLinkStatus>>? LinkStatus { get; init; }
    public Func<string?>? LinkNotice { get; init; }
    public Func<PeerRefusal?>? LinkRefusal { get; init; }
    public Func<IReadOnlyList<string>>? ManualAddresses { get; init; }
    public Action<IReadOnlyList<string>>? SetManualAddresses { get; init; }
    public Func<IReadOnlyList<OtherShopSighting>>? OtherShops { get; init; }
    public OtherShopWarnings? OtherShopWarnings { get; init; }
    public JoinPin? JoinPin { get; init; }
    public PinResetNotices? PinResetNotices { get; init; }
    public InvoiceTwiceNotices? InvoiceTwiceNotices { get; init; }
    public RegisterChangeNotices? RegisterChangeNotices { get; init; }
    public LamportJumpNotices? LamportJumpNotices { get; init; }

    /// <summary>This register's role and clocks, made on first read.</summary>
    public RegisterHealth Health => field ??= new(ClockSync, Peers, Clock, () => Settings.Station.RegisterNumber,
        () => AutomaticJobs.Duplicates(), null, Background, () => OnlyRegister, () => Standing.IsReadOnly);

    /// <summary>Which of the register's keys another program holds, made on first read.</summary>
    public TakenKeys TakenKeys => field ??= new(HotKeys, Background);

    // The site, the licence and the register's standing.
    public required RemovalDesk Removal { get; init; }
    public required LicenceDesk Licence { get; init; }
    public required StandingDesk Standing { get; init; }
    public Action<Activation>? KeepActivation { get; init; }
    public RegisterKeyring? RegisterKey { get; init; }
    public IShopSite? ShopSite { get; init; }
    public ISiteRegisterAdding? SiteRegisters { get; init; }
    public RegisterEventSender? SiteEvents { get; init; }
    public IActivation? SiteActivation { get; init; }
    public LicenceCheckIn? CheckIn { get; init; }
    public VendorPortalUploader? VendorPortal { get; init; }
    public IUpdateDesk? Updates { get; init; }

    // Backup and mail.
    public IBackupDesk Backup { get; init; } = new NoBackupDesk();
    public ICloudSignIn? Clouds { get; init; }
    /// <summary>Waits one cloud sign-in poll.</summary>
    public Func<TimeSpan, CancellationToken, Task> CloudSignInWait { get; init; } = Task.Delay;
    public EmailSender? Mail { get; init; }
    public AutomaticReportMail AutomaticMail { get; init; } = new();

    /// <summary>The screen that opens Settings on a given section; set by the register screen.</summary>
    public Func<SettingsRequest, Task>? OpenSettings { get; set; }

    /// <summary>Runs work on the thread pool.</summary>
    public static Task OnThreadPool(Action work) => Task.Run(work);

    /// <summary>Where the activity screen reads: the register's history and this computer's security file.</summary>
    public IReadOnlyList<IActivitySource> Activity() => SecurityLog is FileSecurityLog file
        ? [.. ActivitySources, new SecurityLogActivity(file.FilePath, Settings.Station.RegisterNumber)]
        : ActivitySources;

    /// <summary>A receipt as the printer prints it, with the demonstration mark in sample mode.</summary>
    public string AsPrinted(Receipt receipt) => (SampleMode ? DemoMark.Stamp(receipt) : receipt).ToPlainText();

    /// <summary>How far this register has the other registers' records.</summary>
    public ShopCoverage Coverage() => SyncProgress.Coverage(Peers, Clock.Now);

    /// <summary>The commission rates as they changed over time.</summary>
    public CommissionHistory CommissionRates() => new(CommissionHistory.All());

    /// <summary>The registers taken out of use on the site, as the last word from the site has them.</summary>
    public IReadOnlyList<SiteRetirement> RetiredOnSite() => SiteEvents?.State is { } known
        ? SiteRegisterNews.RetiredOnSite(Registers.Current(), known.Site, Settings.Station.RegisterNumber)
        : [];

    /// <summary>The other registers' numbers taken out of use on the site.</summary>
    public IReadOnlySet<int> GoneOnSite() =>
        RetiredOnSite().Where(r => !r.IsThisRegister).Select(r => r.Station).ToHashSet();

    /// <summary>The links to the other registers, less those taken out of use on the site; null with no network.</summary>
    public IReadOnlyList<PeerLinkStatus>? LiveLinks()
    {
        if (LinkStatus is null) return null;
        var gone = GoneOnSite();
        return [.. LinkStatus().Where(l => !gone.Contains(l.Register))];
    }

    /// <summary>Why a record is held by a crossing between the registers, or null when it is not.</summary>
    public string? HeldByConflict(HoldKind kind, string id) => Conflicts?.HeldBecause(kind, id);

    /// <summary>The edit leases as one person holds them here.</summary>
    public LeaseDesk LeaseDesk(string user) => new(Leases, user, Registers.Current().Label, AuthorizeBreakAsync, Log)
    {
        GoneOnSite = GoneOnSite,
    };

    /// <summary>Who posts an entry now: the one who approved it, else whoever is signed in.</summary>
    public PostedBy PostedBy(AuthorizationResult? by = null) => new(Clock.Now, Settings.Station.StationName,
        by?.Operator ?? Authorization.CurrentOperator, by?.AdminPinEntered ?? false);

    /// <summary>Writes a line to this computer's security file, stamped with the time and this register's name.</summary>
    public void RecordSecurity(string what) =>
        SecurityLog.Record(new SecurityEvent(Clock.Now, Settings.Station.StationName, what));

    /// <summary>A client of the vendor's site that keeps to this register's standing.</summary>
    public SiteClient SiteClient(SiteOptions options) => new(options, () => Clock.Now)
    {
        Held = path => ViewerSiteCalls.Held(Standing.Current, path),
        Revoked = Removal.RemovedBySite,
    };

    /// <summary>The licence's check-ins with the site.</summary>
    public LicenceCheckIn LicenceCheckIn(SiteClient site) => new(site, RegisterKey, Licence, () => Clock.Now, Log);

    /// <summary>What the site is trusted for by the licence held: nothing without one or without a customer key.</summary>
    public static SiteTrust? SiteTrust(LicenceDesk licence)
    {
        ArgumentNullException.ThrowIfNull(licence);
        string? customerKey = licence.Held ? licence.Terms.CustomerKey : null;
        return string.IsNullOrEmpty(customerKey)
            ? null
            : new SiteTrust(licence.Keys, customerKey) { Seats = licence.Seats };
    }

    /// <summary>
    /// The devices answer to this register: the card terminal and the cash drawer refuse to move money
    /// while its standing holds it, and the developer options are read from its settings.
    /// </summary>
    public RegisterServices WithGuardsConnected()
    {
        Devices.DeveloperOptions = () => DeveloperOptionsOn;
        Devices.PaymentGuard = new PaymentGuard(() => Standing.Current?.Describe(), RecordSecurity);
        return this;
    }

    /// <summary>An edit lease is broken only on the admin PIN: the admin's name, or why not.</summary>
    private async Task<(string? Admin, string Message)> AuthorizeBreakAsync(string what)
    {
        AuthorizationResult granted = await Authorization.RequireAsync(Permission.Settings, what);
        return granted.Granted
            ? (granted.Operator?.Name ?? Settings.Station.StationName, string.Empty)
            : (null, granted.Refusal ?? what + ": not allowed.");
    }

    /// <summary>
    /// A working register over memory: the sample shop's records, simulated devices and
    /// made-up neighbours, nothing kept when it closes.
    /// </summary>
    /// <param name="registerNumber">The number this register goes by.</param>
    /// <param name="settingsStore">Where the register's display choices are kept.</param>
    /// <param name="spaceCheck">Whether the register asks this computer which of its keys another program holds.</param>
    /// <param name="device">Where the simulated devices write what they print.</param>
    /// <param name="developerOptionsAvailable">Whether this build offers the developer options.</param>
    /// <param name="credentialStore">Where the register's PINs are kept; memory when none.</param>
    /// <param name="pinIterations">How hard a PIN is hashed.</param>
    /// <param name="install">The computer's print system, for its real printers.</param>
    /// <param name="installedPrinters">The printers installed on this computer.</param>
    /// <param name="securityLog">The computer's security file; memory when none.</param>
    /// <param name="companyKeyring">The key to the shop's private data; a new one in memory when none.</param>
    /// <param name="salesHistory">Whether past sales are made up for the sample shop.</param>
    /// <param name="twoRegisters">Whether the shop has a second register, heard from as simulated.</param>
    /// <param name="developerOptions">Whether the developer options are on whatever the station says.</param>
    /// <param name="users">The people who sign in; none when null.</param>
    /// <param name="sampleData">Whether the records start as the sample shop's.</param>
    /// <param name="registerLog">Where the devices' lines also go.</param>
    public static RegisterServices Simulated(IDialogService dialogs, IClock? clock = null, int registerNumber = 1,
        IDisplayPreferencesStore? settingsStore = null, ISoundPlayer? soundPlayer = null, bool spaceCheck = false,
        SimulatedDeviceContext? device = null, IFolderOpener? folderOpener = null,
        bool developerOptionsAvailable = false, ICredentialStore? credentialStore = null, int pinIterations = 600000,
        IssueDesk? issues = null, ActivityLog? log = null, IPrintSystem? install = null,
        IInstalledPrinters? installedPrinters = null, ISecurityLog? securityLog = null,
        CompanyKeyring? companyKeyring = null, bool salesHistory = true, bool twoRegisters = false,
        bool developerOptions = false, IReadOnlyList<RegisterUser>? users = null, bool sampleData = true,
        Action<string, string>? registerLog = null)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        IClock now = clock ?? new SystemClock();
        ActivityLog activity = log ?? new ActivityLog(() => now.Now);
        ISecurityLog security = securityLog ?? new InMemorySecurityLog();
        var secrets = companyKeyring ?? new CompanyKeyring(KeyWrappers.ForThisMachine(), new InMemoryCompanyDataKeyStore(), activity);
        var settings = new InMemorySettingsStore
        {
            Station = new StationSettings(registerNumber, RegisterRecord.DefaultName(registerNumber)),
            Devices = FakePlugins.Configuration(),
        };
        // The desks below record through the composed register, which exists once they do.
        RegisterServices? built = null;
        void Record(string what) => built?.RecordSecurity(what);

        var userStore = new InMemoryUserRepository();
        foreach (var user in users ?? [])
        {
            userStore.Save(user);
        }

        var pins = new PinVault(credentialStore ?? new InMemoryCredentialStore(), now, pinIterations, security,
            () => settings.Station.StationName, userStore, () => settings.Store.Security.OneSharedAdminPin,
            () => settings.Store.Security.LockAfterWrongPins);

        // The devices: the simulated ones always, this computer's own printers and card terminals beside them.
        var deviceLog = new DeviceLog((source, line) =>
        {
            activity.Write(source, line);
            registerLog?.Invoke(source, line);
        });
        IDeviceHub? hub = null;
        IReceiptPrinter ReceiptPrinter() => hub!.ReceiptPrinter;
        List<IDevicePlugin> plugins = [.. FakePlugins.All(device ?? SimulatedDeviceContext.None, ReceiptPrinter, deviceLog)];
        if (install is not null)
        {
            plugins.AddRange(WindowsPrinterPlugins.All(install, ReceiptPrinter, deviceLog));
        }

        plugins.AddRange(PaymentProviders.All(secrets, deviceLog));
        var catalog = new DeviceCatalog(plugins);
        hub = new DeviceHub(catalog, settings.Devices, deviceLog);

        // The records: the sample shop's, or an empty shop.
        var today = BusinessDate.Of(now.Now);
        var tax = TaxSetup.Resolve(settings.Store.Tax);
        var zReports = new InMemoryZReportRepository();
        var endOfDays = new InMemoryEndOfDayRepository();
        var cardAttempts = new InMemoryCardAttemptStore();
        InMemorySaleRepository? sales = null;
        var storedValue = new InMemoryStoredValueRepository(() => sales!.Completed);
        sales = new InMemorySaleRepository(new InvoiceNumberSequence(registerNumber, SampleData.LastIssuedSequence, demo: true),
            sampleData && salesHistory ? SampleData.RecentSales(today, registerNumber, tax, demo: true) : null, storedValue.Adjustments)
        {
            GiftCardLimits = () => settings.Store.GiftCards,
            Locks = endOfDays.Locks,
            CardAttempts = cardAttempts.All,
        };
        var standing = StandingDesk.Demonstration(new RemovalDesk(new InMemoryRemoval(), () => now.Now, Record), () => now.Now);

        built = new RegisterServices
        {
            Dialogs = dialogs,
            Clock = now,
            Log = activity,
            SecurityLog = security,
            Issues = issues ?? IssueDesk.InMemory(now, activity),
            Secrets = secrets,
            Pins = pins,
            Authorization = new PinAuthorization(pins, settings, dialogs) { Now = () => now.Now },
            Settings = settings,
            DisplayPreferences = settingsStore ?? new InMemoryDisplayPreferencesStore(),
            UserDisplays = new InMemoryUserDisplayRepository(),
            SoundPlayer = soundPlayer ?? new SilentSoundPlayer(),
            Devices = hub,
            Catalog = catalog,
            Printers = installedPrinters ?? new FakeInstalledPrinters(),
            Folders = folderOpener ?? new NoFolderOpener(),
            ClockSync = new WindowsClockSyncCheck(() => now.Now),
            HotKeys = spaceCheck
                ? new WindowsHotKeyCheck()
                : new FixedHotKeyCheck { NotChecked = "this register does not ask which keys are taken" },
            UnresolvedCards = new UnresolvedCardAttempts(),
            DeveloperOptionsAvailable = developerOptionsAvailable,
            DeveloperOptionsForced = developerOptions,
            Dealers = new InMemoryDealerRepository(sampleData ? SampleData.Dealers : []),
            ItemTypes = new InMemoryItemTypeRepository(sampleData ? SampleData.ItemTypes : []),
            DealerSales = new InMemoryDealerSaleRepository(sampleData ? SampleData.DealerSales(today) : []),
            Customers = new InMemoryCustomerRepository(sampleData
                ? SampleData.Customers.Select(c => c.TaxId is { } taxId ? c.WithTaxIdSealed(taxId, secrets) : c)
                : [], () => settings.Station.RegisterNumber),
            Sales = sales,
            Suspended = new InMemorySuspendedInvoiceRepository(),
            Corrections = new InMemoryCorrectionRepository(),
            ZReports = zReports,
            CommissionHistory = new InMemoryCommissionHistoryRepository(),
            DrawerCounts = new InMemoryDrawerCountRepository(zReports),
            EndOfDays = endOfDays,
            VendorPortalStore = new InMemoryVendorPortalStore(registerNumber),
            Form1099Issues = new InMemoryForm1099IssueStore(),
            TimeClockStore = new InMemoryTimeClockStore(),
            CardAttempts = cardAttempts,
            Booths = new InMemoryBoothRepository(sampleData ? SampleData.Booths : null),
            DealerAccounts = new InMemoryDealerAccountRepository(registerNumber),
            Checks = new InMemoryCheckRegisterRepository(registerNumber),
            JobClaims = new InMemoryJobClaims(registerNumber),
            Registers = new InMemoryRegisterListRepository(() => settings.Station.RegisterNumber,
                twoRegisters ? SampleData.TwoRegisters() : SampleData.Registers(registerNumber)),
            StoredValue = storedValue,
            Layaways = new InMemoryLayawayRepository(storedValue),
            SyncProgress = new SimulatedSyncProgress(),
            Peers = new SimulatedPeerHeartbeats(registerNumber == 1 ? 2 : 1, now),
            OtherRegister = new FakeRegisterLink(twoRegisters
                ? new PeerStatus(true, "The other register is connected (simulated).")
                : new PeerStatus(false, "No other register is connected.")),
            Pairing = new InProcessPairing(),
            Removal = standing.Removal,
            Licence = standing.Licence,
            Standing = standing,
        };
        return built.WithGuardsConnected();
    }
}
