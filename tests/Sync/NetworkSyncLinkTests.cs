/*
 * Runs two sync links in one process on loopback ports and checks admission, copying, holds, the
 * refusal of a retired register and edit leases between registers. Shop builds register 1 with an
 * admin user. Asking opens a second database under a restore hold, points each link at the other's
 * port and has the new computer ask once to be admitted, which fails before any answer. LetIn
 * answers that request on the shop's side, sets the join PIN on the new computer and runs a
 * restore so it catches up. The links work in the background, so each test polls with Until, and
 * every link and database is recorded for DisposeAsync to close.
 */
using System.Net;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.Tests.Sync;

/// <summary>Two registers on one machine, each with its own database file and its own port on 127.0.0.1.</summary>
public sealed class NetworkSyncLinkTests : IAsyncLifetime
{
    /// <summary>
    /// The join PIN set in LetIn must be this one, the PIN the admin's approval is built from; the
    /// PIN test sets another to see the admission refused.
    /// </summary>
    private const string Pin = "2468";
    private const string AdminId = "u-ann";
    /// <summary>
    /// Built once with 1000 iterations; Shop stores it as the admin's approval, and Signer parses
    /// it back to sign replies, so both sides rest on the same value.
    /// </summary>
    private static readonly string Approval = AdminApprovalKeys.Derive(Pin, 1000);

    /// <summary>
    /// Every database file goes under this folder, and LetIn's restore uses it as its backup
    /// catalog; DisposeAsync deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("sync-").FullName;
    /// <summary>
    /// Links and databases are kept so DisposeAsync can close every link before any database and
    /// only then delete the folder.
    /// </summary>
    private readonly List<NetworkSyncLink> _links = [];
    private readonly List<PosDatabase> _databases = [];

    private static DateTimeOffset Now() => DateTimeOffset.UtcNow;

    [Fact]
    public async Task A_computer_let_in_by_its_pairing_code_receives_the_sale_completed_on_the_shop_s_register()
    {
        var (shop, _, joining, _) = await LetIn();

        var sale = new Invoice(6m);
        sale.AddLine(InvoiceLine.Create("D1", null, "Oak chair", 1, 100m), Now());
        var completed = new SqliteSaleRepository(shop).Complete(sale, new Settlement(106m, 106m, 0m, null, []), Now(), "Front");

        // The sale is completed straight on the shop's database, so the joining database can only
        // get it over the link; polled until a sale with the same number is there.
        await Until(() => new SqliteSaleRepository(joining).Completed.Any(s => s.Number == completed.Number));
    }

    [Fact]
    public async Task A_computer_let_in_is_held_with_once_it_has_taken_its_number_and_been_pulled_from()
    {
        var (_, shopLink, _, _) = await LetIn();

        // The hold set stays empty until the new computer has taken its number and been pulled
        // from, so SingleOrDefault gives null and Until keeps looking.
        var held = await Until(() => shopLink.HoldSet().SingleOrDefault());

        // 2 is the number the new computer took in LetIn.
        Assert.Equal(2, held.Register);
    }

    [Fact]
    public async Task An_admission_signed_with_another_PIN_than_the_one_typed_here_is_not_taken()
    {
        var (shop, shopLink, _, joiningLink, peer, asked) = await Asking();
        // Asking leaves exactly one request waiting on the shop's link.
        var request = shopLink.Answering().Single();
        shopLink.Reply(request, new SqliteRegisterListRepository(shop).Admit(request, request.PairingCode, "Ann", Now()),
            Operator.Admin(AdminId, "Ann"), Signer());

        // The reply was signed under Pin; a different join PIN here makes the same admission fail
        // on this side.
        joiningLink.SetJoinPin("1357");

        // The same request now throws AdmissionNotTakenException, where in Asking, before any
        // reply, it threw InvalidOperationException.
        Assert.Throws<AdmissionNotTakenException>(() => peer.Admit(asked));
    }

    [Fact]
    public async Task A_computer_not_yet_let_in_copies_nothing_of_the_shop()
    {
        var (_, _, _, _, peer, _) = await Asking();

        // An empty position map asks for everything from the start; before admission the call
        // throws, and its message carries NotLetInYet.
        var refused = Assert.Throws<InvalidOperationException>(() => peer.EntriesAfter(new Dictionary<int, long>(), 100, 0));

        Assert.Contains(NetworkSyncLink.NotLetInYet, refused.Message, StringComparison.Ordinal);
    }

    [Fact]
    public async Task A_register_taken_out_of_use_is_told_why_when_it_dials_the_shop()
    {
        var (shop, shopLink) = await Shop();
        // Opened as register 2, then saved in the shop's list as admitted and at once retired with
        // the reason "stolen", all before its link starts.
        var gone = Open("gone.db", 2);
        new SqliteRegisterListRepository(shop).Save(new RegisterRecord(2, [], null, null)
            .Admit(gone.Identity.PublicKey, "Ann", Now()).Retire(0, "Ann", Now(), reason: "stolen"));
        var goneLink = await Start(gone);

        // Only the retired register is given the shop's address; the shop is never pointed back at
        // it.
        goneLink.SetManualAddresses([$"127.0.0.1:{shopLink.ListeningPort}"]);

        var refusal = await Until(() => goneLink.LastRefusal);
        Assert.Equal(PeerRefusalReason.Retired, refusal.Reason);
        // The refusal is kept on the dialling link, and the shop is not counted as reachable.
        Assert.Empty(goneLink.Reachable());
    }

    [Fact]
    public async Task A_record_open_for_editing_on_one_register_is_held_on_the_other_until_it_is_let_go()
    {
        var (shop, shopLink, joining, joiningLink) = await LetIn();
        // Both links must see each other before leases are taken, or the first TakeAsync could
        // list the other register as unreachable.
        await Until(() => shopLink.Reachable().Count > 0 && joiningLink.Reachable().Count > 0);
        using var here = Leases(shopLink, shop);
        using var there = Leases(joiningLink, joining);

        var taken = await here.TakeAsync("dealer:7", "Ann");

        Assert.Equal((null, 0), (taken.HeldBy, taken.Unreachable.Count));
        // The second register's try reports Ann as the holder, and register 1 as holding
        // "dealer:7".
        Assert.Equal(("Ann", 1), ((await there.TakeAsync("dealer:7", "Bob")).HeldBy?.User, there.HolderOf("dealer:7")?.Register));
        here.Release("dealer:7");
        // The release travels over the link, so the other side is polled until it no longer names
        // a holder.
        await Until(() => there.HolderOf("dealer:7") is null);
    }

    /// <summary>A register's edit leases over its link, as the register's services hold them.</summary>
    private static ShopEditLeases Leases(NetworkSyncLink link, PosDatabase db) =>
        new(new LinkLeasePort(link, () => db.Station, db.Registers, Now), LeaseBook.KeepAliveEvery);

    /// <summary>The new computer let in on the shop's register by its pairing code, then taking its number there and
    /// catching up through its restore.</summary>
    private async Task<(PosDatabase Shop, NetworkSyncLink ShopLink, PosDatabase Joining, NetworkSyncLink JoiningLink)> LetIn()
    {
        var (shop, shopLink, joining, joiningLink, _, _) = await Asking();
        // The request is picked by the new computer's pairing code, admitted into the shop's
        // register list and answered with a reply signed as the admin.
        var request = shopLink.Answering().Single(r => r.PairingCode == joining.Identity.PairingCode);
        var admission = new SqliteRegisterListRepository(shop).Admit(request, joining.Identity.PairingCode, "Ann", Now());
        shopLink.Reply(request, admission, Operator.Admin(AdminId, "Ann"), Signer());

        joiningLink.SetJoinPin(Pin);
        // The restore catches up from the shop over the joining link, with the temp folder as its
        // backup catalog and the joining database's own public key and flags.
        var caughtUp = await new DatabaseRestore(joining, new FolderBackupCatalog(_folder), joiningLink, Now,
            () => joining.Identity.PublicKey, new RegisterFlagTrust(joining), new RegisterFlagTrust(joining), null,
            () => joining.Identity.PublicKey).CatchUpAsync();
        Assert.True(caughtUp.CaughtUp, caughtUp.Message);
        // Opened as station 1, the joining database is station 2 after catching up, and its
        // restore hold is gone.
        Assert.Equal((2, null), (joining.Station, joining.Hold));
        return (shop, shopLink, joining, joiningLink);
    }

    /// <summary>A shop's register and a new computer dialling each other; the new computer has asked once to be let in.</summary>
    private async Task<(PosDatabase Shop, NetworkSyncLink ShopLink, PosDatabase Joining, NetworkSyncLink JoiningLink,
        ISyncPeer Peer, AdmissionRequest Asked)> Asking()
    {
        var (shop, shopLink) = await Shop();
        var joining = Open("joining.db", 1);
        // The new computer starts under a restore hold that carries its own public key, as one
        // waiting to be let in.
        joining.BeginHold(new RestoreHold(Now(), null!) { PublicKey = joining.Identity.PublicKey });
        var joiningLink = await Start(joining);
        // Start gives no discovery port, so each side is given the other's listening port by hand.
        shopLink.SetManualAddresses([$"127.0.0.1:{joiningLink.ListeningPort}"]);
        joiningLink.SetManualAddresses([$"127.0.0.1:{shopLink.ListeningPort}"]);

        // Waits until the joining link sees exactly one peer, the shop.
        var peer = await Until(() => joiningLink.Reachable().SingleOrDefault());
        var asked = new AdmissionRequest(joining.Identity.PublicKey);
        // Asking before the shop has replied throws; the request is returned so tests can ask
        // again once it is answered.
        Assert.Throws<InvalidOperationException>(() => peer.Admit(asked));
        return (shop, shopLink, joining, joiningLink, peer, asked);
    }

    /// <summary>The shop's register 1, with its admin.</summary>
    private async Task<(PosDatabase Db, NetworkSyncLink Link)> Shop()
    {
        var db = Open("shop.db", 1);
        // Register 1 is admitted with its own public key under ShopSetup.ActivationKey, so the
        // shop's list holds it before any other register asks.
        new SqliteRegisterListRepository(db).Save(new RegisterRecord(1, [], "Front", null)
            .Admit(db.Identity.PublicKey, ShopSetup.ActivationKey, Now()));
        // The PIN hash uses 1000 iterations, matching the approval and the link's
        // JoinPinIterationsAtLeast.
        new SqliteUserRepository(db).Save(new RegisterUser(AdminId, "Ann", UserRole.Admin, PinHasher.Hash(Pin, 1000).Format(), true, Approval),
            FixedUserSigner.NoAdmin);
        return (db, await Start(db));
    }

    private PosDatabase Open(string name, int station)
    {
        var db = PosDatabase.Open(Path.Combine(_folder, name), station, Now);
        // The signer gets the station as a lambda over db.Station, which reads the current value
        // each time it runs, so a number changed later, as in LetIn, is seen.
        db.Signer = new EphemeralRegisterSigner(() => db.Station);
        _databases.Add(db);
        return db;
    }

    private async Task<NetworkSyncLink> Start(PosDatabase db)
    {
        // Port 0 lets the system pick a free port, read back through ListeningPort. A 200 ms
        // heartbeat and a pull at least every second keep each wait well inside Until's twenty
        // seconds.
        var link = new NetworkSyncLink(db, new SyncOptions
        {
            ListenOn = IPAddress.Loopback,
            Port = 0,
            DiscoveryPort = null,
            HeartbeatEvery = TimeSpan.FromMilliseconds(200),
            PullAtLeastEvery = TimeSpan.FromSeconds(1),
            JoinPinIterationsAtLeast = 1000,
        }, Now);
        _links.Add(link);
        await link.StartAsync();
        return link;
    }

    private static AdminApprovalSigner Signer()
    {
        // The salt and iteration count are parsed from Approval, so the private key built from Pin
        // matches the approval stored for the admin in Shop.
        var (iterations, salt, _) = AdminApprovalKeys.Parse(Approval);
        return new AdminApprovalSigner(AdminId, "Ann", AdminApprovalKeys.PrivateKey(Pin, salt, iterations), Now());
    }

    /// <summary>Waits up to twenty seconds for a value to appear.</summary>
    private static async Task<T> Until<T>(Func<T?> look) where T : class
    {
        // 200 tries, 100 ms apart, make the twenty seconds; the first non-null value is returned.
        for (var tries = 0; tries < 200; tries++)
        {
            if (look() is { } seen) return seen;
            await Task.Delay(100);
        }
        throw new TimeoutException("It did not happen within twenty seconds.");
    }

    private static async Task Until(Func<bool> look)
    {
        // 200 tries, 100 ms apart, like the other overload, but it waits for the condition to be
        // true.
        for (var tries = 0; tries < 200; tries++)
        {
            if (look()) return;
            await Task.Delay(100);
        }
        throw new TimeoutException("It did not happen within twenty seconds.");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Links are closed before the databases they run on.
        foreach (var link in _links) await link.DisposeAsync();
        foreach (var db in _databases) db.Dispose();
        Directory.Delete(_folder, recursive: true);
    }
}
