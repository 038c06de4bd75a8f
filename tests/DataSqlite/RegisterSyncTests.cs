/*
 * Tests pulling and applying log entries between register databases. Shop opens register 1 with
 * sample data and one completed sale, and Empty opens a blank database for another station. The
 * tests then move entries across and check what is applied, refused, set aside or projected. Every
 * opened store goes into a shared list, so Dispose can close them all before it removes the
 * temporary folder.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.DataSqlite;

public sealed class RegisterSyncTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test gets a fresh instance and so a fresh folder. The databases never carry over
    /// between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("sqlite-sync-").FullName;
    /// <summary>
    /// Each store must be added here as soon as it is opened, or Dispose would leave it open and
    /// the folder delete could fail.
    /// </summary>
    private readonly List<IDisposable> _open = [];

    /// <summary>Register 1 with the sample data and one sale of its own.</summary>
    private (SqliteStores Shop, CompletedSale Sale) Shop()
    {
        // The clock delegate returns the fixed Now, so timestamps such as CaughtUpAt can be
        // compared exactly.
        var shop = SqliteStores.Open(Path.Combine(_folder, "shop.db"), 1, 0, SampleData.Store, DeviceConfiguration.NotSetUp, () => Now);
        _open.Add(shop);
        shop.SeedSampleDataIfEmpty(DateOnly.FromDateTime(Now.Date), withDealerSales: true, withSalesHistory: true);
        var invoice = new Invoice(0m);
        invoice.AddLine(InvoiceLine.Create("ALJE0", null, "Oak chair", 1, 40m), Now);
        // The settlement of 40 matches the line's 40 at a rate of 0, so the sale completes with no
        // tax or change.
        return (shop, shop.Sales.Complete(invoice, new Settlement(40m, 40m, 0m, null, []), Now, "Front"));
    }

    private PosDatabase Empty(int station)
    {
        var db = PosDatabase.Open(Path.Combine(_folder, $"register{station}.db"), station, () => Now);
        _open.Add(db);
        return db;
    }

    [Fact]
    public void A_pull_brings_the_other_register_s_entries_in_and_projects_them_alike()
    {
        var (shop, sale) = Shop();
        var other = Empty(2);
        // The in-process link exposes the shop's database as the one reachable peer, with no
        // network in between.
        var peer = new InProcessSyncLink().Connect(shop.Database).Reachable().Single();

        // The limit of 500 is more than the seeded shop holds. That is why Applied equals the
        // shop's entire EntryCount and the pull reports CaughtUp.
        var pulled = new RegisterSync(other, () => Now).PullFrom(peer, null, 500);

        Assert.True(pulled.CaughtUp);
        Assert.Equal(shop.Database.EntryCount, pulled.Applied);
        Assert.Contains(new SqliteSaleRepository(other).Completed, s => s.Number == sale.Number);
        // Equal digests mean the receiving side projected the pulled entries into the same tables,
        // not just stored them.
        Assert.Equal(shop.Database.ProjectionDigest(), other.ProjectionDigest());
        Assert.Contains(other.Progress(), p => p.Register == 1 && p.CaughtUpAt == Now);

        // Everything is held now, so a second pull takes nothing.
        Assert.Equal(0, new RegisterSync(other, () => Now).PullFrom(peer, null, 500).Applied);
    }

    [Fact]
    public void A_pull_stops_at_its_limit_and_is_not_caught_up()
    {
        var (shop, _) = Shop();
        var other = Empty(2);
        var peer = new InProcessSyncLink().Connect(shop.Database).Reachable().Single();

        // With a limit of 3, exactly three entries arrive. No register is marked caught up, so a
        // later pull must continue from there.
        var pulled = new RegisterSync(other, () => Now).PullFrom(peer, null, 3);

        Assert.False(pulled.CaughtUp);
        Assert.Equal(3, other.EntryCount);
        Assert.DoesNotContain(other.Progress(), p => p.CaughtUpAt is not null);
    }

    [Fact]
    public void An_altered_entry_is_refused_for_good_and_kept_aside_while_its_register_s_next_one_is_taken()
    {
        var (shop, _) = Shop();
        var other = Empty(2);
        var entries = shop.Database.AllEntries();
        // Appending one space to the payload is enough to break the entry's hash check.
        var altered = entries[^2] with { Payload = entries[^2].Payload + " " };

        // The altered entry sits second to last, so the test can show that the entry after it,
        // from the same register, is still taken.
        var applied = other.Apply([.. entries.Take(entries.Count - 2), altered, entries[^1]]);

        var refused = Assert.Single(applied.RefusedForGood);
        Assert.Equal(altered.Id, refused.Entry.Id);
        Assert.Contains("hash", refused.Why, StringComparison.Ordinal);
        Assert.False(other.Holds(altered.Id));
        Assert.True(other.Holds(entries[^1].Id));
        // The refused place counts as reached, so it is not asked for again.
        Assert.Equal(entries[^1].Seq, other.HighWater()[1]);
        Assert.Single(new RollbackArchive(other.ArchivePath(1)).Entries());
    }

    [Fact]
    public void An_entry_of_a_register_the_list_does_not_name_is_set_aside_untouched()
    {
        var (shop, _) = Shop();
        var other = Empty(2);
        // Applying the shop's entries first gives this database a register list that names
        // register 1 but not 7.
        other.Apply(shop.Database.AllEntries());
        // The entry comes from register 7 and is properly signed, so it is set aside only because
        // the list does not name that register.
        var stranger = LogEntry.Create(Guid.NewGuid(), 7, 1, 1, Now, "drawer.counted", 1, "{}")
            .SignedBy(new EphemeralRegisterSigner(() => 7));

        var applied = other.Apply([stranger]);

        Assert.Equal(stranger.Id, Assert.Single(applied.Untrusted).Id);
        Assert.Equal(0, applied.Applied);
        Assert.Empty(applied.RefusedForGood);
        // A set-aside entry leaves no high-water mark, so that register's entries can still be
        // taken once it is trusted.
        Assert.False(other.HighWater().ContainsKey(7));
    }

    [Fact]
    public void A_register_record_that_reads_as_nothing_is_set_aside_by_a_register_with_no_list_yet()
    {
        var other = Empty(2);
        // A register record whose payload is the JSON null, arriving before any list exists, must
        // also be set aside rather than applied.
        var nothing = LogEntry.Create(Guid.NewGuid(), 7, 1, 1, Now, "register.saved", 1, "null")
            .SignedBy(new EphemeralRegisterSigner(() => 7));

        var applied = other.Apply([nothing]);

        Assert.Equal(nothing.Id, Assert.Single(applied.Untrusted).Id);
    }

    [Fact]
    public void A_commission_change_held_unprojected_by_a_register_that_cannot_read_it_is_left_out_of_the_history()
    {
        var (shop, _) = Shop();
        var by = new PostedBy(Now, "Register 1", Operator.Station("Register 1"));
        shop.CommissionHistory.Record(new CommissionChange(Guid.NewGuid(), "ALJE0", 10m, 12m, new BillingMonth(2026, 4), by));
        // This database's entry reader is configured with CommissionChanged mapped to null, so it
        // stores such entries without projecting them. The repository read below then stays empty.
        var older = PosDatabase.Open(Path.Combine(_folder, "older.db"), 2, () => Now, PosDatabase.LatestVersion,
            EntryReader.ThisProgram.Reading("0.1", (EntryKinds.CommissionChanged, null)));
        _open.Add(older);

        older.Apply(shop.Database.AllEntries());

        Assert.Empty(new SqliteCommissionHistoryRepository(older).All());
    }

    public void Dispose()
    {
        foreach (var open in _open) open.Dispose();
        // Any IOException from the delete is ignored, so a file still locked by the OS does not
        // fail a test that passed.
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }
}
