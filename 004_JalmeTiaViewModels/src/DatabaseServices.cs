using System.Data.Common;
using JalmeTia.Core;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Update;
using JalmeTia.Data;
using JalmeTia.Data.Activity;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Backup.Cloud;
using JalmeTia.Data.Email;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Settings;
using JalmeTia.Sync;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels;

/// <summary>
/// The part of wiring that needs the database on disk: the signed-site web
/// calls, backup, mail, the restore, the update checks and the sync with a
/// peer register.
/// </summary>
public static class DatabaseServices
{
    /// <summary>
    /// Attaches the opened database to the running services and returns the
    /// composed host with every desk that depends on it.
    /// </summary>
    /// <param name="siteHandler">Only a test hands this one; production uses the default transport.</param>
    /// <param name="licence">
    /// Only a test hands this: production derives the terms from the shop's
    /// recorded activation.
    /// </param>
    /// <param name="monotonic">Only a test hands this.</param>
    /// <param name="updateParts">
    /// Only a test hands this one: production takes the parts this computer
    /// was installed with.
    /// </param>
    /// <param name="releaseKey">
    /// Only a test hands this one: production takes the key the build flavour
    /// names.
    /// </param>
    /// <param name="cloudHandler">The transport the cloud drives use.</param>
    /// <param name="cloudApps">Only a test hands this.</param>
    /// <param name="mail">Only a test hands this: production sends through the default mail transport.</param>
    public static RegisterServices OnDatabase(this RegisterServices services, SqliteStores stores,
        ISyncLink? link = null, IBackupCatalog? backups = null, IPairingLink? pairing = null,
        HttpMessageHandler? siteHandler = null, LicenceTerms? licence = null, Func<TimeSpan>? monotonic = null,
        UpdateParts? updateParts = null, string? releaseKey = null, HttpMessageHandler? cloudHandler = null,
        Func<CloudProvider, CloudApp>? cloudApps = null, IMailTransport? mail = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(stores);
        // The company data key goes to the secrets before anything below reads or seals company
        // data with it.
        services.Secrets.Attach(stores.CompanyDataKey);
        services.Devices.Apply(stores.Settings.Devices);
        // A keyring the opener already installed is kept; a new one becomes the signer only while the file is empty.
        RegisterKeyring? registerKey = stores.Database.Signer as RegisterKeyring;
        if (registerKey is null)
        {
            registerKey = new(services.Secrets.Wrapper, stores.RegisterKey,
                () => stores.Database.Station, services.Log, PlatformKeyStores.None);
            // Only an empty file takes a new signer, since entries already present were signed by
            // another key that must stay the signer.
            if (stores.Database.EntryCount == 0)
            {
                stores.Database.Signer = registerKey;
            }
        }
        // Filled in once the host is composed; the callbacks below read it late.
        RegisterServices? composed = null;
        PinVault pins = services.Pins.WithCompanyData(stores.Users, () => stores.Settings.Station.StationName,
            () => stores.Settings.Store.Security.OneSharedAdminPin,
            () => stores.Settings.Store.Security.LockAfterWrongPins);
        // Legacy users are imported before the flag trust and key-roll desks take approvals from
        // this vault, so old users can already approve.
        pins.ImportLegacyUsers();
        RegisterFlagTrust flagTrust = new(stores.Database, pins.TakeApproval);
        RemovalDesk removal = new(stores.Database, () => services.Clock.Now, what => composed?.RecordSecurity(what));
        KeyRollDesk keyRolls = new(stores.Database, services.Secrets, stores.Settings, () => services.Clock.Now,
            pins.TakeApproval, what => composed?.RecordSecurity(what),
            () => stores.Settings.Station.StationName);
        // A test's terms win; otherwise the recorded activation and the public-key switch decide
        // them at each open.
        LicenceTerms terms = licence ?? LicenceTerms.For(ShopSetup.ActivationOf(stores.Database),
            BuildFlavour.DeveloperSwitches, ProgramSwitches.Variable(EnvironmentVariables.LicencePublicKey,
                Environment.GetEnvironmentVariable, BuildFlavour.DeveloperSwitches));
        LicenceDesk licenceDesk = new(stores.Database, terms, () => stores.Database.Identity.Fingerprint,
            () => services.Clock.Now, monotonic, what => services.Log.Write("Licence", what));
        StandingDesk standing = new(removal, licenceDesk);
        // Backups sit in a folder beside the database file; a path with no directory part falls
        // back to the current folder.
        string backupFolder = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(stores.Database.Path)) ?? ".", "backups");
        CloudDrives clouds = new(services.Secrets, () => services.Clock.Now, cloudApps, cloudHandler);
        // Only the main register runs backups; before the host is composed the role reads as not
        // main.
        BackupService backup = new(stores.Database, stores.Settings, services.Secrets, stores.JobClaims,
            () => composed?.Health.Role.IsMain ?? false, () => services.Clock.Now,
            // A destination of any kind is a transport chosen from a small set: a folder, the shop's server,
            // or a remote drive.
            d => d.Kind switch
            {
                BackupDestinationKind.Folder => new FolderBackupDestination(d.Path, d.Keep),
                BackupDestinationKind.GtServer => new GtServerBackupDestination(SignedSite(), null),
                _ =>
                clouds.For(d, renewed => SaveRenewedSignIn(stores.Settings, d.Kind, d.SealedToken, renewed)),
            }, services.Log,
            "p256:v1:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjBlJcB6rUtvE1Bv+DBGIAVCTp2BCZDh/VDpe78uclbyH2CWzYnFYiNZijjhsmqtyNKZkKzMjoL39o1/mTBTh1g==",
            backupFolder);
        // Mail goes out only from the main register too, through a test transport when one is
        // handed in.
        IMailTransport transport = mail ?? new MailKitTransport();
        EmailSender sender = new(stores.Outbox, stores.Settings, services.Secrets, stores.JobClaims,
            () => composed?.Health.Role.IsMain ?? false, () => services.Clock.Now,
            () => (stores.Database.Station, stores.Settings.Station.StationName), transport, services.Log);
        string updateFolder = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(stores.Database.Path)) ?? ".", "updates");
        // The update state is read once here and written back through the local setting on every
        // change.
        UpdateChecker updates = new(SignedSite(), releaseKey ?? UpdatePolicy.ReleaseKey(
            BuildFlavour.DeveloperSwitches, UpdatePolicy.TestKey(BuildFlavour.DeveloperSwitches,
                Environment.GetEnvironmentVariable)),
            ProgramVersion.Current.Number, () => services.Clock.Now, updateFolder,
            UpdateChecker.Deserialize(stores.Database.LocalSetting("update-state")),
            state => stores.Database.SaveLocalSetting("update-state",
                UpdateChecker.Serialize(state)), updateParts ?? UpdateParts.ForThisComputer(), services.Log);
        // Each call builds a new client, so the standing and removal state are read at call time,
        // not fixed when the method runs.
        SignedSiteHttp SignedSite() => new(registerKey, () => services.Clock.Now,
            SiteAddress(BuildFlavour.DeveloperSwitches), siteHandler)
        {
            Held = path => ViewerSiteCalls.Held(standing.Current, path),
            Revoked = removal.RemovedBySite,
        };
        AfterPullWork afterPull = new(what => services.Log.Write("Sync", what), "after-pull work");
        NetworkSyncLink? network = link as NetworkSyncLink;
        // The host is copied with the database-bound desks; services not named here keep what the
        // caller already wired.
        RegisterServices all = services with
        {
            Pins = pins,
            UnresolvedCards = new(() => stores.Database.LocalSetting("unresolved-card-attempts"),
                value => stores.Database.SaveLocalSetting("unresolved-card-attempts", value)),
            Updates = updates,
            Removal = removal,
            KeyRolls = keyRolls,
            AfterPull = afterPull,
            Licence = licenceDesk,
            Standing = standing,
            KeepActivation = activation => ShopSetup.RecordActivation(stores.Database, activation),
            Dealers = stores.Dealers,
            ItemTypes = stores.ItemTypes,
            DealerSales = stores.DealerSales,
            Customers = stores.Customers,
            Sales = stores.Sales,
            Suspended = stores.Suspended,
            Settings = stores.Settings,
            Corrections = stores.Corrections,
            ZReports = stores.ZReports,
            CommissionHistory = stores.CommissionHistory,
            DrawerCounts = stores.DrawerCounts,
            EndOfDays = stores.EndOfDays,
            VendorPortalStore = stores.VendorPortal,
            Form1099Issues = stores.Form1099Issues,
            TimeClockStore = stores.TimeClock,
            CardAttempts = stores.CardAttempts,
            VendorW9Keys = new VendorW9Keys(
                () => stores.Database.LocalSetting("vendor-w9-key"),
                value => stores.Database.SaveLocalSetting("vendor-w9-key", value),
                services.Secrets),
            Booths = stores.Booths,
            UserDisplays = stores.UserDisplays,
            DealerAccounts = stores.DealerAccounts,
            Checks = stores.Checks,
            JobClaims = stores.JobClaims,
            Registers = stores.Registers,
            SyncProgress = new SqliteSyncProgress(stores.Database),
            Backup = backup,
            Clouds = clouds,
            Mail = sender,
            Restore = new DatabaseRestore(stores.Database, backups ?? backup.Catalog, link ?? new NoSyncLink(),
                () => services.Clock.Now, () => stores.Database.Signer.Renew(
                    "this computer was restored from a backup to replace a register").PublicKey,
                flagTrust, flagTrust,
                what => composed?.RecordSecurity(what),
                () => stores.Database.Identity.PublicKey,
                pins.TakeApproval,
                GoneStations),
            RegisterKey = registerKey,
            ShopSite = ShopServer(),
            SiteRegisters = ShopServer(),
            RestoreSources = () => BackupSources.All(ShopServer(), null, null),
            Pairing = pairing ?? services.Pairing,
            // Over the network, a record open for editing is held at every register reached.
            Leases = network is null ? services.Leases : new ShopEditLeases(new LinkLeasePort(network,
                () => stores.Database.Station, stores.Registers.Current, () => services.Clock.Now), LeaseBook.KeepAliveEvery),
            FinalSync = FinalSyncTo,
            StoredValue = stores.StoredValue,
            Layaways = stores.Layaways,
            Conflicts = new SqliteConflictFinder(stores, () => BusinessDate.Of(services.Clock.Now)).Desk(
                new(() => composed.StoredValueBook, () => composed.DealerBook, stores.ItemTypes,
                    stores.StoredValue, stores.DealerAccounts,
                    new SqliteRecordEdits(stores, () => BusinessDate.Of(services.Clock.Now), services.Secrets,
                        what =>
                        {
                            // A time-clock edit goes both to the ordinary log and to the security
                            // record, marked with its source.
                            composed?.Log.Write("Time clock", what);
                            composed?.RecordSecurity("time clock: " + what);
                        }),
                    stores.Dealers,
                    () => pins)),
            Authorization = new(pins, stores.Settings, services.Dialogs) { Now = () => services.Clock.Now },
            PinResetNotices = new(stores.Users, stores.Database, what => composed?.RecordSecurity(what)),
            InvoiceTwiceNotices = new(stores.Database, what => composed?.RecordSecurity(what)),
            RegisterChangeNotices = new(stores.Database, what => composed?.RecordSecurity(what)),
            LamportJumpNotices = new(stores.Database, () => services.Clock.Now,
                what => composed?.RecordSecurity(what)),
            ActivitySources = [new EntryActivity(stores.Database)]
        };
        // Guards are connected before the database gates below are set, so the composed host
        // exists when they first run.
        composed = all.WithGuardsConnected();
        // From here on, every entry asks the licence desk whether it is latched and which time to
        // stamp.
        stores.Database.LicenceGate = () => licenceDesk.Latched;
        stores.Database.EntryClock = now => licenceDesk.EntryTime(now);
        stores.Database.SiteTrust = () => HeldSiteTrust();
        // Held users and the notices are judged only after the host exists, because they record to
        // it.
        try
        {
            // The host opens even when these reads fail; the failure is recorded and the reads run
            // again after the next sync.
            ReadNotices();
            // A key that could not go into the platform store is recorded as a security notice at
            // every open.
            if (registerKey.NotInPlatformReason is { } notThere)
            {
                composed.RecordSecurity($"{registerKey.PlatformNotice}: {notThere}.");
            }
        }
        catch (Exception stay) when (stay is InvalidOperationException or IOException or DbException)
        {
            composed.RecordSecurity(
                "The PIN resets on Corvane's word could not be read as the register opened: " + stay.Message
                    + " They are read again after the next sync.");
        }
        try
        {
            // A key roll left half done is finished here; a failure does not stop the register
            // from opening.
            keyRolls.Resume();
        }
        catch (Exception stay) when (stay is InvalidOperationException or IOException or DbException)
        {
            composed.RecordSecurity(
                "The company data key's roll could not be finished as the register opened: " + stay.Message
                    + " It is tried again after the next sync.");
        }
        // What the opening read and finished above is done again after every pull, with what the pull
        // brought: the registers reached, for the shop's current company key, and any jump in the log's order.
        afterPull.Add("reading the held users and the notices", _ => ReadNotices());
        afterPull.Add("finishing the company data key's roll", turn =>
        {
            if (turn.Peers.Count == 0) keyRolls.Resume();
            foreach (ISyncPeer peer in turn.Peers) keyRolls.CatchUp(peer);
        });
        afterPull.Add("noting the jumps in the log's order", turn => composed.LamportJumpNotices?.Notice(turn.Jumps));
        if (network is not null)
        {
            // The link judges the other registers' licences by this register's, and has each pull followed up.
            network.Licence = licenceDesk;
            Func<ISyncPeer, Action<SyncProgress>?, PullResult> pull = network.Puller;
            network.Puller = (peer, progress) =>
            {
                PullResult pulled = pull(peer, progress);
                afterPull.Kick(peer, pulled.LamportJumps);
                return pulled;
            };
        }
        return composed;

        // Judges the users held for trust again and raises the notices not raised yet.
        void ReadNotices()
        {
            stores.Database.JudgeHeldUsers();
            composed?.PinResetNotices?.Notice();
            composed?.InvoiceTwiceNotices?.Notice();
            composed?.RegisterChangeNotices?.Notice();
        }

        // The shop's server as a backup destination; none for a stand-in or a shop not yet activated.
        GtServerBackupDestination? ShopServer()
        {
            Activation? activation = ShopSetup.ActivationOf(stores.Database);
            return activation is null || activation.StandIn
                ? null
                : new GtServerBackupDestination(SignedSite(), null);
        }

        // The stations a restore may not bring back: those gone on the site, and, while the licence is
        // held, the registers in use that its seat list shows as gone.
        IReadOnlySet<int> GoneStations()
        {
            // While composing, the host is still null, so this starts from an empty set.
            HashSet<int> gone = new(composed?.GoneOnSite() ?? new HashSet<int>());
            // Seat-list gaps count only while the licence is held and its seat text parses.
            if (licenceDesk.Held && SeatList.Parse(licenceDesk.Seats?.Text) is { } seats)
            {
                gone.UnionWith(stores.Registers.Current().InUse.Where(seats.ShowsGone).Select(r => r.Station));
            }

            return gone;
        }

        // Null when the register asked for cannot be reached.
        bool? FinalSyncTo(int station)
        {
            // Without a link no peer is reachable, so the answer is null rather than false.
            ISyncPeer? peer = (link ?? new NoSyncLink()).Reachable().FirstOrDefault(p => p.Register == station);
            return peer is null ? null : FinalSyncWith(stores.Database, peer, () => services.Clock.Now);
        }

        // Only a held licence with a customer key vouches for the site.
        SiteTrust? HeldSiteTrust()
        {
            // An empty or missing customer key gives no site trust, just as an unheld licence
            // does.
            string? customerKey = licenceDesk.Held ? licenceDesk.Terms.CustomerKey : null;
            return string.IsNullOrEmpty(customerKey)
                ? null
                : new SiteTrust(licenceDesk.Keys, customerKey) { Seats = licenceDesk.Seats };
        }
    }

    /// <summary>The devices a new database starts with: the fakes in a developer build, none otherwise.</summary>
    public static DeviceConfiguration StartingDevices(bool developer) =>
        developer ? FakePlugins.Configuration() : DeviceConfiguration.NotSetUp;

    /// <summary>The transfer site's address from the program switches, or null when none is set or it is not absolute.</summary>
    public static Uri? SiteAddress(bool developerBuild, Func<string, string>? read = null)
    {
        string? configured = ProgramSwitches.Variable(EnvironmentVariables.TransferSiteUrl,
            read ?? Environment.GetEnvironmentVariable, developerBuild);
        // A relative or malformed address counts the same as an unset one.
        return !string.IsNullOrEmpty(configured) && Uri.TryCreate(configured, UriKind.Absolute, out Uri? address)
            ? address
            : null;
    }

    /// <summary>Saves a remote drive's renewed sign-in over the destination that held the old one.</summary>
    private static void SaveRenewedSignIn(ISettingsStore settings, BackupDestinationKind kind,
        string renewedFrom, string renewed)
    {
        StoreSettings current = settings.Store;
        // Only the destination of this kind holding exactly the old token is changed; others pass
        // through unchanged.
        List<BackupDestinationSettings> destinations = current.Backup.Destinations
            .Select(d => d.Kind == kind && d.SealedToken == renewedFrom ? d with { SealedToken = renewed } : d)
            .ToList();
        // Nothing changed means the old token was already replaced or removed, so no save happens.
        if (destinations.SequenceEqual(current.Backup.Destinations))
        {
            return;
        }

        // The old settings are handed along with the new ones so the store can tell what changed.
        settings.SaveStore(current, current with { Backup = current.Backup with { Destinations = destinations } });
    }

    /// <summary>Pulls from one peer register and says whether this register has caught up with it.</summary>
    private static bool FinalSyncWith(PosDatabase db, ISyncPeer peer, Func<DateTimeOffset> now)
    {
        try
        {
            // Pulls at most 500 in this one pass; if more remain, the register has not caught up.
            return new RegisterSync(db, now).PullFrom(peer, null, 500).CaughtUp;
        }
        catch (Exception missed) when (missed is SyncConflictException or IOException)
        {
            // A conflict or a route that died mid-pull: not caught up.
            return false;
        }
    }
}
