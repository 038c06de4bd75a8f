using System.Windows;
using JalmeTia.App.Infrastructure;
using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Security;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.App;

/// <summary>Where this run's data are kept, and the register's services moved onto them: the
/// in-memory sample of <c>--demo</c>, or this computer's database, opened with its own register key.</summary>
internal static class DataSwitch
{
    /// <summary>The data the launch command chooses; a refused choice throws <see cref="ArgumentException"/>
    /// with the words to say.</summary>
    public static DataSelection Selection(IReadOnlyList<string> args) =>
        DataSelection.Parse(args, ProgramSwitches.Variable(EnvironmentVariables.Data,
            Environment.GetEnvironmentVariable, BuildFlavour.DeveloperSwitches), BuildFlavour.DeveloperSwitches);

    /// <summary>The services over the chosen data, with no sync to other registers.</summary>
    public static (RegisterServices Services, SqliteStores? Database) Apply(RegisterServices services, string[] args)
    {
        var (over, database, _) = Apply(services, args, startSync: false);
        return (over, database);
    }

    /// <summary>
    /// The services over the chosen data: unchanged for the in-memory sample; over this computer's
    /// database otherwise, with the link to the shop's other registers when <paramref name="startSync"/>.
    /// A register key that does not open is handed to <paramref name="whenKeyNotOpened"/>, which answers
    /// whether the register may open after all; without one, or when it may not, this throws
    /// <see cref="RegisterKeyNotOpenedException"/>. Data an earlier build sealed to one Windows login
    /// throws <see cref="IOException"/> with the words to say.
    /// </summary>
    public static (RegisterServices Services, SqliteStores? Database, NetworkSyncLink? Link) Apply(
        RegisterServices services, string[] args, bool startSync, Func<RegisterKeyStop, bool>? whenKeyNotOpened = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var selection = Selection(args);
        if (selection.Backend != DataBackend.Sqlite) return (services, null, null);

        var path = selection.Path!;
        var stores = SqliteStores.Open(path, PosDatabase.StationOf(path) ?? services.Settings.Station.RegisterNumber,
            lastIssuedFloor: 0, SampleData.Store, DatabaseServices.StartingDevices(BuildFlavour.DeveloperSwitches),
            () => services.Clock.Now);
        RegisterKeyring? keyring = null;
        try
        {
            if (SealedByAnEarlierBuild(path, stores) is { } sealedEarlier) throw new IOException(sealedEarlier);
            keyring = new RegisterKeyring(services.Secrets.Wrapper, stores.RegisterKey, () => stores.Database.Station, services.Log);
            if (KeysAtStart.RegisterKeyRefusal(keyring, path) is { } words
                && (whenKeyNotOpened is null || !whenKeyNotOpened(new RegisterKeyStop(keyring, stores, path, words))))
                throw new RegisterKeyNotOpenedException(words, said: whenKeyNotOpened is not null);
            // Everything this register records from now on is signed with its own key.
            stores.Database.Signer = keyring;

            RegisterServices? composed = null;
            var link = startSync
                ? new NetworkSyncLink(stores.Database, SyncArguments.Options(args, BuildFlavour.DeveloperSwitches),
                    () => services.Clock.Now, line => services.Log.Write("Sync", line),
                    approvals: admin => composed?.Pins.TakeApproval(admin),
                    approvalWaiting: admin => composed?.Pins.ApprovalWaiting(admin) ?? false)
                : null;
            composed = services.OnDatabase(stores, link: link, pairing: link);
            if (link is not null) composed = composed with
            {
                Peers = link.Heartbeats,
                LinkWatch = new LinkWatch(link),
                LinkStatus = link.Statuses,
                LinkRefusal = () => link.LastRefusal,
                LinkNotice = () => link.Behind?.Describe(),
                ManualAddresses = () => link.ManualAddresses,
                SetManualAddresses = link.SetManualAddresses,
                OtherShops = link.OtherShops,
                OtherShopWarnings = new OtherShopWarnings(() => stores.Database.LocalSetting(OtherShopWarnings.SettingName),
                    ignored => stores.Database.SaveLocalSetting(OtherShopWarnings.SettingName, ignored)),
                // The link keeps the admin PIN typed for this computer's join; it never refuses one.
                JoinPin = new JoinPin(pin =>
                {
                    link.SetJoinPin(pin);
                    return null!;
                }),
            };
            // A company key that does not open leaves the register selling, and it says so.
            if (!KeysAtStart.CompanyKeyOpens(composed.Secrets))
                MessageBox.Show(KeysAtStart.CompanyKeyNotice, WindowTitles.For("Corvel-Mall-Manager - data"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return (composed, stores, link);
        }
        catch
        {
            keyring?.Dispose();
            stores.Dispose();
            throw;
        }
    }

    /// <summary>Sets the register key that did not open aside, as a file beside the data, before a new one
    /// is made in its place; answers where it was kept.</summary>
    public static string SetKeyAside(RegisterKeyStop stop, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(stop);
        var record = stop.Stores.RegisterKey.Load()
            ?? throw new InvalidOperationException("there is no key record to set aside");
        return RegisterKeySetAside.Write(stop.Path, record, now);
    }

    /// <summary>The words to say when the data's keys were sealed to one Windows login by an earlier build,
    /// which this build no longer opens; null when they were not.</summary>
    public static string? SealedByAnEarlierBuild(string path, SqliteStores stores)
    {
        ArgumentNullException.ThrowIfNull(stores);
        return DpapiKeyWrapper.SealedToOneWindowsUser(stores.CompanyDataKey.Load())
            || DpapiKeyWrapper.SealedToOneWindowsUser(stores.RegisterKey.Load())
            ? "This register's keys were sealed to one Windows login by an earlier version of the program, which this "
              + "version no longer opens, so the register cannot open. Nothing was changed. Ask Corvel.\n\nThe data is in "
              + path + "."
            : null;
    }
}
