/*
 * Exercises the SQLite stores across closing and reopening a file. A sale made after seeding
 * sample data must read back, and a file created at an older schema version must be upgraded while
 * keeping its rows. A file marked with a version above the latest must be refused. Each test works
 * in its own temporary folder, which Dispose removes.
 */
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.DataSqlite;

public sealed class SqliteStoresTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("sqlite-").FullName;

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// Every store uses the fixed Now clock, and register defaults to 1.
    /// </summary>
    private static SqliteStores Open(string path, int register = 1) =>
        SqliteStores.Open(path, register, 0, SampleData.Store, DeviceConfiguration.NotSetUp, () => Now);

    private static CompletedSale Sell(SqliteStores stores, decimal price) =>
        stores.Sales.Complete(Invoice("ALJE0", price), new Settlement(price, price, 0m, null, []), Now, "Front");

    private static Invoice Invoice(string dealer, decimal price)
    {
        var invoice = new Invoice(0m);
        invoice.AddLine(InvoiceLine.Create(dealer, null, "Oak chair", 1, price), Now);
        return invoice;
    }

    [Fact]
    public void A_sale_completed_on_a_new_file_with_the_sample_data_is_read_back_after_the_file_is_opened_again()
    {
        var path = PathOf("register.db");
        InvoiceNumber number;
        // These stores are disposed before the reopen, so the reads below come from the file
        // itself.
        using (var stores = Open(path))
        {
            // Seeding a new, empty file returns true.
            Assert.True(stores.SeedSampleDataIfEmpty(DateOnly.FromDateTime(Now.Date), withDealerSales: false, withSalesHistory: false));
            number = Sell(stores, 40m).Number;
        }

        using var again = Open(path);
        var sale = Assert.Single(again.Sales.Completed);
        Assert.Equal(number, sale.Number);
        Assert.Equal(40m, sale.Totals.Total);
        Assert.NotNull(again.Dealers.Find("ALJE0"));
        // Seeding again once the file holds data returns false.
        Assert.False(again.SeedSampleDataIfEmpty(DateOnly.FromDateTime(Now.Date), false, false));
    }

    [Fact]
    public void A_file_made_at_an_older_schema_is_brought_up_to_this_one_and_keeps_what_it_held()
    {
        var path = PathOf("old.db");
        // The trailing 12 opens the file at schema version 12 rather than the latest.
        using (var old = PosDatabase.Open(path, 1, () => Now, 12))
        {
            Assert.Equal(12, old.Version);
            new SqliteDealerRepository(old).Save(SampleData.Dealers[0]);
        }

        using var stores = Open(path);
        Assert.Equal(PosDatabase.LatestVersion, stores.Database.Version);
        Assert.Equal(SampleData.Dealers[0].Name, stores.Dealers.Find("ALJE0")?.Name);
        // After the upgrade, the stored projection still agrees with the log.
        Assert.True(stores.Database.ProjectionMatchesLog());
    }

    [Fact]
    public void A_file_of_a_newer_schema_is_refused_unchanged()
    {
        var path = PathOf("newer.db");
        PosDatabase.Open(path, 1, () => Now).Dispose();
        // Pooling=False means disposing this connection really closes the file before the reopen
        // below.
        using (var raw = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Pooling=False"))
        {
            raw.Open();
            // Writes a user_version one above the latest version the code knows.
            PosDatabase.Exec(raw, null, $"PRAGMA user_version = {PosDatabase.LatestVersion + 1};");
        }

        Assert.Throws<DatabaseIntegrityException>(() => PosDatabase.Open(path, 1, () => Now));
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }
}
