/*
 * Checks the after-pull follow-up that register services attach to a sync link. A pull from a
 * second, empty database, started through link.Puller, must settle with exactly one turn. A kick
 * carrying a Lamport jump must settle again and leave an event describing that jump in the
 * security log.
 */
using JalmeTia.Core.Security;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Settings;
using JalmeTia.Sync;
using JalmeTia.ViewModels;

namespace JalmeTia.Tests.ViewModels;

public sealed class AfterPullTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jt-after-pull-").FullName;
    private readonly SqliteStores _shop;
    private readonly PosDatabase _other;

    public AfterPullTests()
    {
        _shop = SqliteStores.Open(Path.Combine(_folder, "register.db"), 1, 0, SampleData.Store, DeviceConfiguration.NotSetUp);
        // Station 2 in its own file, opened empty, as the peer the shop pulls from.
        _other = PosDatabase.Open(Path.Combine(_folder, "other.db"), 2, () => DateTimeOffset.UtcNow);
    }

    public void Dispose()
    {
        _other.Dispose();
        _shop.Dispose();
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }

    [Fact]
    public async Task A_pull_over_the_register_s_link_is_followed_up_after_it_and_a_jump_it_brought_is_recorded()
    {
        // The shop's records are there before the register opens: unactivated, it records nothing itself.
        _shop.SeedSampleDataIfEmpty(DateOnly.FromDateTime(DateTime.Today), withDealerSales: false, withSalesHistory: false);
        await using var link = new NetworkSyncLink(_shop.Database, new SyncOptions(), () => DateTimeOffset.UtcNow);
        var s = DialogScript.Register(new DialogScript()).OnDatabase(_shop, link: link);
        using var afterPull = s.AfterPull!;

        // The other database is wrapped as a peer, and the pull goes over the shop's link.
        link.Puller(new DatabasePeer(_other), null);
        Assert.True(await afterPull.SettledAsync(TimeSpan.FromSeconds(10)));
        // One pull gives exactly one follow-up turn.
        Assert.Equal(1, afterPull.Turns);

        // The jump is built on the last entry in the shop's database.
        var jump = new LamportJump(_shop.Database.AllEntries()[^1], 0);
        afterPull.Kick(null, [jump]);
        Assert.True(await afterPull.SettledAsync(TimeSpan.FromSeconds(10)));
        // The register's security log here is the in-memory one, hence the cast to read its
        // events.
        Assert.Contains(((InMemorySecurityLog)s.SecurityLog).Events, e => e.What == jump.Describe());
    }
}
