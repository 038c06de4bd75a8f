/*
 * Rolls a register's SQLite database back to a backup and checks that a second register, synced in
 * process, follows the rollback. The shop takes a backup, makes a sale after it, and lets the
 * other register pull that sale; then an admin rolls the shop back. The late sale must be set
 * aside into an archive, and its invoice number must not be issued again. The other register then
 * pulls only the restore flag, follows it, and must end at the same generation and projection
 * digest as the shop.
 */
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.DataSqlite;

public sealed class DatabaseRestoreTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("sqlite-restore-").FullName;
    private readonly List<IDisposable> _open = [];

    /// <summary>Signs and takes every flag: who may roll back is not what these tests are about.</summary>
    private sealed class AnyFlag : IRestoreFlagSigner, IRestoreFlagVerifier
    {
        public SignedRestoreFlag Sign(RestoreFlag flag, Operator admin) => new(flag, "register", "admin");
        /// <summary>
        /// Returns null for every flag, which these tests use to mean that no flag is refused.
        /// </summary>
        public string Refusal(SignedRestoreFlag flag, Func<string, bool> activeAdmin) => null!;
    }

    /// <summary>
    /// Backups go into a folder under the test folder, and both key callbacks return the database's
    /// own identity key.
    /// </summary>
    private DatabaseRestore Restore(PosDatabase db, ISyncLink link) =>
        new(db, new FolderBackupCatalog(Path.Combine(_folder, "backups")), link, () => Now, () => db.Identity.PublicKey,
            new AnyFlag(), new AnyFlag(), null, () => db.Identity.PublicKey);

    private static CompletedSale Sell(SqliteStores shop)
    {
        var invoice = new Invoice(0m);
        invoice.AddLine(InvoiceLine.Create("ALJE0", null, "Oak chair", 1, 40m), Now);
        return shop.Sales.Complete(invoice, new Settlement(40m, 40m, 0m, null, []), Now, "Front");
    }

    [Fact]
    public void A_roll_back_sets_aside_what_came_after_the_backup_and_the_other_register_follows_it()
    {
        var shop = SqliteStores.Open(Path.Combine(_folder, "shop.db"), 1, 0, SampleData.Store, DeviceConfiguration.NotSetUp, () => Now);
        var other = PosDatabase.Open(Path.Combine(_folder, "other.db"), 2, () => Now);
        _open.AddRange([shop, other]);
        // Sample data is seeded so the shop has a dealer to sell for.
        shop.SeedSampleDataIfEmpty(DateOnly.FromDateTime(Now.Date), false, false);
        var link = new InProcessSyncLink().Connect(shop.Database);
        // The shop's own restore has no sync link; the other register reaches the shop only
        // through link.
        var restore = Restore(shop.Database, new NoSyncLink());
        var backup = restore.BackUpNow();
        var late = Sell(shop);
        // Pulled before the rollback, so the other register holds the late sale it must later
        // drop.
        new RegisterSync(other, () => Now).PullFrom(link.Reachable().Single(), null, 1000);

        var rolled = restore.RollBackShop(backup, Operator.Admin("u-ann", "Ann"));

        // The rollback leaves the shop at generation 2, which the follower must also reach.
        Assert.Equal(2, shop.Database.Generation);
        Assert.Equal(1, rolled.SetAside.Sales);
        Assert.DoesNotContain(shop.Sales.Completed, s => s.Number == late.Number);
        // Numbering keeps rising past the set-aside sale, so its number is not reused.
        Assert.True(shop.Sales.NextNumber.Sequence > late.Number.Sequence);
        Assert.Contains(new RollbackArchive(rolled.Archive).Entries(), a => a.Entry.Kind == "sale.completed");

        // The other register is handed the flag and nothing else, and follows it.
        Assert.NotNull(new RegisterSync(other, () => Now).PullFrom(link.Reachable().Single(), null, 1000).RestoreFlag);
        // Built over link, so this restore works from the flag pulled from the shop.
        var followed = Restore(other, link).TryFollow(counterIdle: true);

        Assert.NotNull(followed);
        Assert.Equal(2, other.Generation);
        Assert.DoesNotContain(new SqliteSaleRepository(other).Completed, s => s.Number == late.Number);
        // Equal digests show that both registers hold the same projected data after the follow.
        Assert.Equal(shop.Database.ProjectionDigest(), other.ProjectionDigest());
    }

    public void Dispose()
    {
        foreach (var open in _open) open.Dispose();
        // An IOException on delete is swallowed, so a file still held open does not fail the run.
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }
}
