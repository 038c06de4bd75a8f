using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Data.InMemory;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Data.Sqlite;

/// <summary>Every repository the application uses, over one database.</summary>
public sealed class SqliteStores : IDisposable
{
    SqliteStores(PosDatabase db, int lastIssuedFloor, StoreSettings defaultStore, DeviceConfiguration defaultDevices)
    {
        Database = db;
        Dealers = new SqliteDealerRepository(db);
        DealerSales = new SqliteDealerSaleRepository(db);
        ItemTypes = new SqliteItemTypeRepository(db);
        Customers = new SqliteCustomerRepository(db);
        Corrections = new SqliteCorrectionRepository(db);
        ZReports = new SqliteZReportRepository(db);
        CommissionHistory = new SqliteCommissionHistoryRepository(db);
        DrawerCounts = new SqliteDrawerCountRepository(db);
        Outbox = new SqliteEmailOutbox(db);
        VendorPortal = new SqliteVendorPortalStore(db);
        Form1099Issues = new SqliteForm1099IssueStore(db);
        TimeClock = new SqliteTimeClockStore(db);
        CardAttempts = new SqliteCardAttemptStore(db);
        EndOfDays = new SqliteEndOfDayRepository(db);
        Suspended = new SqliteSuspendedInvoiceRepository(db);
        Settings = new SqliteSettingsStore(db, defaultStore, defaultDevices);
        // The limits are read through a delegate each time, so a later change to the store
        // settings is seen without rebuilding the sale repository.
        Sales = new SqliteSaleRepository(db, lastIssuedFloor) { GiftCardLimits = () => Settings.Store.GiftCards };

        CompanyDataKey = new SqliteCompanyDataKeyStore(db);
        RegisterKey = new SqliteRegisterKeyStore(db);
        Users = new SqliteUserRepository(db);
        UserDisplays = new SqliteUserDisplayRepository(db);
        Booths = new SqliteBoothRepository(db);
        DealerAccounts = new SqliteDealerAccountRepository(db);
        StoredValue = new SqliteStoredValueRepository(db);
        Layaways = new SqliteLayawayRepository(db);
        Checks = new SqliteCheckRegisterRepository(db);
        JobClaims = new SqliteJobClaimRepository(db);
        Registers = new SqliteRegisterListRepository(db);
        Decisions = new SqliteConflictDecisionRepository(db);

        // Once there is an active admin, new users wait for approval.
        if (Users.All().Any(u => u is { Role: UserRole.Admin, Active: true }))
        {
            db.StartUserApprovalRuleAtOpen();
        }
    }

    /// <summary>The arbitrations this register has made or been told of.</summary>
    public SqliteConflictDecisionRepository Decisions { get; }

    /// <summary>The registers this register has heard of, and their keys.</summary>
    public SqliteRegisterListRepository Registers { get; }

    /// <summary>Which register has claimed which job.</summary>
    public SqliteJobClaimRepository JobClaims { get; }

    /// <summary>Taken-in and paid-out checks.</summary>
    public SqliteCheckRegisterRepository Checks { get; }

    /// <summary>Gift cards and store credits.</summary>
    public SqliteStoredValueRepository StoredValue { get; }

    /// <summary>Money held against goods on layaway, and the goods set aside for it.</summary>
    public SqliteLayawayRepository Layaways { get; }

    /// <summary>Rented booth spaces.</summary>
    public SqliteBoothRepository Booths { get; }

    /// <summary>The dealer's account.</summary>
    public SqliteDealerAccountRepository DealerAccounts { get; }

    /// <summary>Sign-in accounts.</summary>
    public SqliteUserRepository Users { get; }

    /// <summary>How the users are shown.</summary>
    public SqliteUserDisplayRepository UserDisplays { get; }

    /// <summary>The database the repositories share.</summary>
    public PosDatabase Database { get; }

    public SqliteDealerRepository Dealers { get; }
    public SqliteDealerSaleRepository DealerSales { get; }
    public SqliteItemTypeRepository ItemTypes { get; }
    public SqliteCustomerRepository Customers { get; }
    public SqliteSaleRepository Sales { get; }
    public SqliteCorrectionRepository Corrections { get; }
    public SqliteZReportRepository ZReports { get; }
    public SqliteCommissionHistoryRepository CommissionHistory { get; }

    /// <summary>What was counted out of the drawer, and what that opening float was.</summary>
    public SqliteDrawerCountRepository DrawerCounts { get; }

    /// <summary>The emails this store has been asked to send.</summary>
    public SqliteEmailOutbox Outbox { get; }

    /// <summary>The dealer portal's ledger.</summary>
    public SqliteVendorPortalStore VendorPortal { get; }

    /// <summary>Which vendors have had a 1099 issued.</summary>
    public SqliteForm1099IssueStore Form1099Issues { get; }

    /// <summary>Who has clocked in, and what shifts closed.</summary>
    public SqliteTimeClockStore TimeClock { get; }

    /// <summary>Card payment attempts.</summary>
    public SqliteCardAttemptStore CardAttempts { get; }
    public SqliteEndOfDayRepository EndOfDays { get; }
    public SqliteSuspendedInvoiceRepository Suspended { get; }
    public SqliteSettingsStore Settings { get; }

    /// <summary>The company's data key, in this database.</summary>
    public SqliteCompanyDataKeyStore CompanyDataKey { get; }

    /// <summary>This register's own keys, in this database.</summary>
    public SqliteRegisterKeyStore RegisterKey { get; }

    /// <summary>Opens the database at a file, creating it if needed.</summary>
    /// <param name="path">The file to use.</param>
    /// <param name="register">The register this installation is known by.</param>
    /// <param name="lastIssuedFloor">
    /// The highest invoice number already on paper before this database existed.
    /// Used only the first time the register opens, to safely skip past anything
    /// whose signature cannot be re-checked. See <see cref="SqliteSaleRepository"/>.
    /// </param>
    public static SqliteStores Open(string path, int register, int lastIssuedFloor,
        StoreSettings defaultStore, DeviceConfiguration defaultDevices,
        Func<DateTimeOffset>? now = null)
        => new(PosDatabase.Open(path, register, now), lastIssuedFloor, defaultStore, defaultDevices);

    /// <summary>The same, reading each entry with the reader the caller trusts.</summary>
    internal static SqliteStores Open(string path, int register, int lastIssuedFloor,
        StoreSettings defaultStore, DeviceConfiguration defaultDevices,
        Func<DateTimeOffset>? now, EntryReader reader)
        => new(PosDatabase.Open(path, register, now, PosDatabase.LatestVersion, reader), lastIssuedFloor,
               defaultStore, defaultDevices);

    /// <summary>Seeds demonstration data, but only into a database that has
    /// none of its own.</summary>
    public bool SeedSampleDataIfEmpty(DateOnly today, bool withDealerSales, bool withSalesHistory,
        bool twoRegisters = false, ISecretProtector? secrets = null)
    {
        // Any entry at all, from any repository, counts as data, so seeding never mixes into a
        // database that is already in use.
        if (Database.EntryCount > 0)
        {
            return false;
        }

        // Every sample key takes this one time, read from the database's own clock.
        var now = Database.Clock();
        // This register is saved first, under its own public key, so its sample entries resolve to
        // a known register.
        Registers.Save(SampleData.Founding(Database.Station) with
        {
            Keys = [new RegisterKey(Database.Identity.PublicKey, now, "sample data")],
        });

        // With two registers, the other one is recorded as heard of too, so every sample sale
        // resolves to a register with a known key.
        var second = twoRegisters ? SampleData.TwoRegisters() : [];

        // The local station is skipped so it is not saved a second time under a sample signer's
        // key.
        foreach (var register in second.Select(r => r.Station).Where(r => r != Database.Station))
        {
            Registers.Save(SampleData.Founding(register) with
            {
                Keys = [new RegisterKey(SampleRegisterSigner.PublicKey(register), now, "sample data")],
            });
        }

        // The store settings are set before the sample sales, which resolve their tax from the
        // sample store's own tax setup.
        Settings.Store = SampleData.Store;
        ItemTypes.Save(SampleData.ItemTypes);
        foreach (var dealer in SampleData.Dealers)
        {
            Dealers.Save(dealer);
        }

        Booths.Save(SampleData.Booths);
        foreach (var customer in SampleData.Customers)
        {
            // A tax id is sealed under the store's key where there is one, and left out where there is not.
            Customers.Save(customer.TaxId is { } taxId
                ? secrets is null ? customer.WithoutTaxId() : customer.WithTaxIdSealed(taxId, secrets)
                : customer);
        }

        if (withDealerSales)
        {
            // Dealer sales are built relative to today, so the seeded data always looks recent.
            DealerSales.Save(SampleData.DealerSales(today), today);
        }

        if (withSalesHistory)
        {
            Sales.Import(SampleData.RecentSales(today, Database.Station,
                JalmeTia.Core.Tax.TaxSetup.Resolve(SampleData.Store.Tax)));
        }

        return true;
    }

    /// <summary>
    /// Disposing closes the shared database, so no repository here can be used afterwards.
    /// </summary>
    public void Dispose() => Database.Dispose();
}

/// <summary>How this installation's data is loaded.</summary>
/// <param name="Backend">Which store is used.</param>
/// <param name="Path">The <c>SQLite</c> file. Ignored when something else is chosen.</param>
/// <param name="IsDefaultLocation">
/// Whether <paramref name="Path"/> is the one this installation chose for itself rather than one
/// it was asked for.
/// </param>
public sealed record DataSelection(DataBackend Backend, string? Path = null, bool IsDefaultLocation = false)
{
    /// <summary>The environment variable that may name the data folder.</summary>
    public const string EnvironmentVariable = Core.EnvironmentVariables.Data;

    /// <summary>
    /// The value is matched against whole arguments only, with no prefix or value form.
    /// </summary>
    public const string DemoSwitch = "--demo";

    public const string FileName = "register.db";

    /// <summary>
    /// This is a single instance with no path, so DataFolder is null and nothing is kept on disk.
    /// </summary>
    public static DataSelection InMemory { get; } = new(DataBackend.InMemory);

    /// <summary>Where a store's database lives when nobody has said otherwise.</summary>
    public static string DefaultFolder => Core.Install.DataHome.Current;

    /// <summary>
    /// For example, a default folder of C:\Data gives C:\Data\register.db.
    /// </summary>
    public static string DefaultPath => System.IO.Path.Combine(DefaultFolder, FileName);

    /// <summary>The folder this installation keeps its own things in, or <c>null</c> for an
    /// installation that keeps nothing at all.</summary>
    public string? DataFolder => Backend == DataBackend.Sqlite && !string.IsNullOrWhiteSpace(Path)
        ? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))
        : null;

    /// <summary>This installation's own credentials and security log, in its data
    /// folder — or neither, for an installation that keeps nothing.</summary>
    public (FileCredentialStore? Credentials, FileSecurityLog? Actions) RegisterFiles()
    {
        var folder = DataFolder;
        // Both files go in the same folder as the database, and the in-memory store gets neither.
        return folder is null ? (null, null) : (FileCredentialStore.In(folder), FileSecurityLog.In(folder));
    }

    /// <summary>Reads the data selection from the program's switches: <c>--demo</c> chooses the
    /// in-memory store, <c>--data</c> is refused, and otherwise the default database file is used.</summary>
    public static DataSelection Parse(IReadOnlyList<string> args, string? environment,
        bool developerBuild, string? defaultPath = null)
    {
        ArgumentNullException.ThrowIfNull(args);

        // Demo mode is taken whatever else is passed, apart from --data.
        var demo = args.Contains(DemoSwitch);
        // The data switch is refused in every build. The developer flag and the environment value
        // do not change that here.
        if (args.Contains("--data"))
        {
            throw new ArgumentException(Core.ProgramSwitches.DevelopmentOnly("--data"));
        }

        // The chosen path is always marked as the default location, even when the caller passes
        // one.
        return demo ? InMemory : new(DataBackend.Sqlite, defaultPath ?? DefaultPath, IsDefaultLocation: true);
    }
}
