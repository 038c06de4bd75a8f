using JalmeTia.Core.Backup;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Backup;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.Tests.ViewModels;

public sealed class BackupTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jt-backup-").FullName;
    private readonly SqliteStores _shop;

    public BackupTests() => _shop = SqliteStores.Open(Path.Combine(_folder, "register.db"), 1, 0,
        SampleData.Store, DeviceConfiguration.NotSetUp);

    public void Dispose()
    {
        _shop.Dispose();
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }

    /// <summary>A clock a second on at each look, as two backups taken one after the other are apart.</summary>
    private sealed class Ticking : JalmeTia.Core.IClock
    {
        private DateTimeOffset _now = new(2026, 5, 12, 12, 0, 0, TimeSpan.Zero);
        public DateTimeOffset Now => _now = _now.AddSeconds(1);
    }

    [Fact]
    public async Task Backup_set_up_to_a_folder_takes_and_checks_its_first_copy_which_opens_on_a_new_computer_with_the_recovery_key()
    {
        var usb = Path.Combine(_folder, "usb");
        // The setup: its lead-in, not GT's server, the folder, the daily time as it is, the key not printed.
        var dialogs = new DialogScript().Yes().Then(d => d.Cancel()).Type(usb).Yes();
        // The shop's records are in the file before the register opens: not activated, it records none itself.
        _shop.SeedSampleDataIfEmpty(new DateOnly(2026, 5, 12), withDealerSales: false, withSalesHistory: false);
        var entries = _shop.Database.EntryCount;
        var s = RegisterServices.Simulated(dialogs, new Ticking(), pinIterations: 1000, salesHistory: false).OnDatabase(_shop);
        var admin = AuthorizationResult.AllowedByAdmin(new Operator("u1", "Ada", OperatorKind.Admin));
        var backup = SettingsFlow.Build(s, new DisplayViewModel(new InMemoryDisplayPreferencesStore()), admin)
            .Sections.OfType<BackupSectionViewModel>().Single();

        Assert.True(backup.WizardCommand.CanExecute(null));
        await backup.WizardCommand.ExecuteAsync(null);

        // The first backup is taken and checked; turning backup on is a setting recorded in the shop's
        // log, which a register not activated on the vendor's site refuses.
        Assert.StartsWith("Backup was not turned on: This register stopped selling: it isn't licensed", backup.Message);
        Assert.False(s.Settings.Store.Backup.On);
        await backup.TestCommand.ExecuteAsync(null);
        Assert.Contains("can be written; 2 backups there", backup.Message);

        // The new computer is pointed at the folder the backups went to, and opens one with the printed key.
        var found = await new FolderBackupSource().OpenAsync(Path.Combine(_folder, "new", "register.db"));
        found.Folder = usb;
        var copy = found.Backups()[0];
        Assert.True(found.NeedsRecoveryKey(copy));
        var key = s.Backup.RecoveryKeyText()!;
        Assert.Null(found.RecoveryKeyProblem(copy, key));
        found.UseRecoveryKey(RecoveryKey.Parse(key));
        Assert.Equal(entries, BackupFile.Read(found.Catalog.Fetch(copy.Id)!)!.Entries);
    }

    [Fact]
    public async Task A_folder_keeping_one_backup_keeps_the_one_just_put_though_the_older_file_is_dated_later()
    {
        var folder = new FolderBackupDestination(Path.Combine(_folder, "kept"), keep: 1);
        var key = BackupKeys.NewFileKey();
        var snapshot = Path.Combine(_folder, "snapshot");
        File.WriteAllText(snapshot, "records");
        async Task<BackupPut> Put(int day)
        {
            var file = Path.Combine(_folder, day + EncryptedBackup.Extension);
            var info = new BackupInfo(new string((char)('0' + day), 64), new DateTimeOffset(2026, 5, day, 21, 0, 0, TimeSpan.Zero), 1, 0, new Dictionary<int, long>());
            return await folder.PutAsync(file, EncryptedBackup.Encrypt(snapshot, file, key, info, "1.0"));
        }

        var first = await Put(1);
        // The older copy was synced in and carries a later file time than the next put.
        File.SetLastWriteTimeUtc(Path.Combine(folder.Folder, first.Stored!.RemoteId), DateTime.UtcNow.AddDays(1));
        var second = await Put(2);

        Assert.Equal(second.Stored!.RemoteId, (await folder.ListAsync()).Single().RemoteId);
    }
}
