using JalmeTia.Core.Backup;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Backup.Cloud;

namespace JalmeTia.Data.Sqlite;

/// <summary>One place the shop's backups can be OPENED from. It is deliberately separate from <see cref="IBackupDestination"/>
/// (which WRITES backups).</summary>
public interface IBackupSource {
    BackupDestinationKind Kind { get; }
    string Name { get; }
    /// <summary>One line: what is there and what opens it.</summary>
    string Means { get; }
    /// <summary>Why this source cannot be used right now. <see langword="null"/> when it has what it needs to be used.</summary>
    string NotReady { get; }
    /// <summary>How this source's backups are unlocked once opened.</summary>
    BackupKeyRoute KeyRoute { get; }
    /// <summary>Opens this source into a <see cref="FirstRunBackups"/> over <paramref name="databasePath"/>, or returns
    /// <see langword="null"/> when the source is not actually ready.</summary>
    Task<FirstRunBackups> OpenAsync(string databasePath, CancellationToken cancellationToken = default);

    /// <summary>Words about unlocking a backup from this source. <see langword="null"/> for a place that cannot say more than the generic choice.</summary>
    Task<string?> KeyNoteAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
}

/// <summary>GT's own backup server, reached through the connected backup destination. Not ready when this computer is not connected.</summary>
public sealed class GtBackupSource : IBackupSource {
    private readonly IBackupDestination? _destination;

    public GtBackupSource(IBackupDestination? gt) => _destination = gt;

    public BackupDestinationKind Kind => BackupDestinationKind.GtServer;
    public string Name => "GT's backup server";
    public string Means => "The shop's nightly backups on GT's server. The owner's password for jalnovio.com and authenticator code open them (or the printed recovery key).";
    public string? NotReady =>
        _destination is not null ? null
        : "Not available here: this computer is not activated on GT's site, so GT's server cannot be asked for the shop's backups.";
    public BackupKeyRoute KeyRoute => BackupKeyRoute.OwnerSignInOrRecoveryKey;

    /// <summary>The server's lock status for the shop, in words (see <see cref="KeyWords"/>). <see langword="null"/> when there is
    /// no connection to ask through, or when the server could not be asked.</summary>
    public async Task<string?> KeyNoteAsync(CancellationToken cancellationToken = default) {
        // With no connection, or with a destination that does not expose key locks, there is
        // nothing to ask, so no note is given.
        if (_destination is not ICompanyKeyLocks locks) {
            return null;
        }
        try {
            var status = await locks.CompanyKeyLockStatusAsync(cancellationToken).ConfigureAwait(false);
            return KeyWords(status);
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception ex) when (ex is BackupDestinationException or CompanyKeyRefusedException or HttpRequestException or IOException) {
            return null;
        }
    }

    /// <summary>Says how GT's backups open for the given lock status: by sign-in, by an earlier password, or by the printed key only.</summary>
    public static string KeyWords(CompanyKeyLockStatus status) {
        ArgumentNullException.ThrowIfNull(status);
        // The missing two-step check comes first on purpose. Without two-step sign-in, held copies
        // cannot be used, so the printed key is the only route whatever Held contains.
        if (!status.OwnerCanConfirm) {
            return "The owner has no two-step sign-in on GT's site just now, so restore by sign-in cannot be used: GT's backups need the printed recovery key.";
        }
        if (status.Held.Count == 0) {
            return "Restore by sign-in was never set up for this shop: GT's backups open only with the printed recovery key. Have the sheet at hand - without it this restore cannot finish.";
        }
        // Held is known to be non-empty here, so "all stale" means every copy is stale. A single
        // current copy is enough for sign-in to open the backups.
        bool allStale = status.Held.Values.All(copy => copy.Stale);
        return allStale
            ? "Restore by sign-in was set up with an earlier password: the owner's password from then, or the printed recovery key, opens GT's backups."
            : "Restore by sign-in is set up: the owner's password for jalnovio.com and the code from their authenticator app open GT's backups - no recovery key needed.";
    }

    /// <summary>GT's backup server as a <see cref="FirstRunBackups"/> beside the database. <see langword="null"/> when there is no connection.</summary>
    public Task<FirstRunBackups?> OpenAsync(string databasePath, CancellationToken cancellationToken = default) {
        if (_destination is null) {
            return Task.FromResult<FirstRunBackups?>(null);
        }
        string localPath = FirstRunBackups.BesideDatabase(databasePath);
        // The download cache sits inside the folder beside the database, so each open of a source
        // reuses the same place.
        string cachePath = Path.Combine(localPath, "cache");
        return Task.FromResult<FirstRunBackups?>(new FirstRunBackups(
            localPath,
            cachePath,
            new[] { _destination },
            includeFolder: false,
            ownerLocks: _destination as ICompanyKeyLocks));
    }
}

/// <summary>A backup folder - this computer's backups folder, a USB drive, or any folder the backup was sent to.</summary>
public sealed class FolderBackupSource : IBackupSource {
    private readonly ICompanyKeyLocks? _ownerLocks;

    /// <param name="ownerLocks">The connected owner's key locks, or <see langword="null"/> when there is no connection.</param>
    public FolderBackupSource(ICompanyKeyLocks? ownerLocks = null) => _ownerLocks = ownerLocks;

    public BackupDestinationKind Kind => BackupDestinationKind.Folder;
    public string Name => "A backup folder or USB drive";
    public string Means => "Backups in a folder: this computer's backups folder, a USB drive, or where the folder backup was sent. An encrypted one opens with the printed recovery key.";
    /// <summary>
    /// A folder source never reports itself as not ready. Whether backups are actually in the
    /// chosen folder is only found out after opening.
    /// </summary>
    public string? NotReady => null; // opening one only needs where the backups are - which is what "the folder" IS

    public BackupKeyRoute KeyRoute => BackupKeyRoute.RecoveryKey;

    /// <summary>The folder's backups as a <see cref="FirstRunBackups"/> beside the database, with no server destination.</summary>
    public Task<FirstRunBackups?> OpenAsync(string databasePath, CancellationToken cancellationToken = default) {
        string localPath = FirstRunBackups.BesideDatabase(databasePath);
        string cachePath = Path.Combine(localPath, "cache");
        // There is no destination to list from, so this passes includeFolder: true, unlike
        // the server and cloud sources.
        return Task.FromResult<FirstRunBackups?>(new FirstRunBackups(localPath, cachePath, Array.Empty<IBackupDestination>(),
            includeFolder: true, ownerLocks: _ownerLocks));
    }
}

/// <summary>Backups the shop sent to its own cloud (OneDrive / Google Drive). The connection is pluggable (<c>connect</c>):
/// until both the service's app and a connection are there, the source is shown as not ready (<see cref="NotReady"/>).</summary>
public sealed class CloudBackupSource : IBackupSource {
    private readonly CloudProvider _provider;
    private readonly CloudApp? _app;
    private readonly Func<CancellationToken, Task<IBackupDestination?>>? _connect;

    private readonly ICompanyKeyLocks? _ownerLocks;

    public CloudBackupSource(CloudProvider provider, CloudApp? app, Func<CancellationToken, Task<IBackupDestination?>>? connect,
        ICompanyKeyLocks? ownerLocks = null) {
        _provider = provider;
        _app = app;
        _connect = connect;
        _ownerLocks = ownerLocks;
    }

    /// <summary>
    /// Any provider other than OneDrive is treated as Google Drive here and in Name.
    /// </summary>
    public BackupDestinationKind Kind => _provider == CloudProvider.Microsoft ? BackupDestinationKind.OneDrive : BackupDestinationKind.GoogleDrive;
    public string Name => _provider == CloudProvider.Microsoft ? "OneDrive" : "Google Drive";
    public string Means =>
        $"Backups the shop sent to its own {Name}: sign in with the shop's own account, then the owner's GT password or the printed recovery key opens them.";
    /// <summary>
    /// The missing app is reported before the missing connection. A source with no app therefore
    /// shows the sign-in message even when a connect delegate was supplied.
    /// </summary>
    public string? NotReady =>
        _app is null
            ? $"Not set up yet: GT has not set up its {(_provider == CloudProvider.Microsoft ? "Microsoft" : "Google")} sign-in for this program, so {Name} cannot be "
              + "reached from here."
            : _connect is not null ? null
            : $"Not set up yet: restoring from {Name} comes in a later version (backing up to it works). Use GT's backup server or a folder for now.";

    public BackupKeyRoute KeyRoute => BackupKeyRoute.CloudSignInThenOwnerOrRecoveryKey;

    /// <summary>Connects, then opens the cloud's backups as a <see cref="FirstRunBackups"/> beside the database.
    /// <see langword="null"/> while the source is not ready, or when the connection gives no destination.</summary>
    public async Task<FirstRunBackups?> OpenAsync(string databasePath, CancellationToken cancellationToken = default) {
        // NotReady is null only when both the app and the connect delegate are present, so this
        // check is what makes the later `_connect!` hold. Keep the two together.
        if (NotReady is not null) {
            return null;
        }
        // The delegate may return null, for example when the sign-in gives no destination. That is
        // reported as null rather than as an error.
        IBackupDestination? destination = await _connect!(cancellationToken).ConfigureAwait(false);
        if (destination is null) {
            return null;
        }
        string localPath = FirstRunBackups.BesideDatabase(databasePath);
        string cachePath = Path.Combine(localPath, "cache");
        return new FirstRunBackups(localPath, cachePath, new[] { destination }, includeFolder: false, ownerLocks: _ownerLocks);
    }
}

/// <summary>The set of sources, in the order they are offered - GT's own server first, then a folder, then the two clouds.
/// <paramref name="cloud"/> supplies each cloud source its (possible) connection; <paramref name="apps"/> supplies the apps
/// registered for the two services.</summary>
public static class BackupSources {
    public static IReadOnlyList<IBackupSource> All(
        IBackupDestination? gt,
        Func<CloudProvider, Func<CancellationToken, Task<IBackupDestination?>>>? cloud = null,
        Func<CloudProvider, CloudApp?>? apps = null) {
        // When no apps lookup is passed in, the registered apps from CloudApps are used.
        apps ??= provider => CloudApps.For(provider);
        // This is null when there is no connection or when the destination does not expose key
        // locks. The folder and both clouds then open without owner locks and rely on the recovery
        // key.
        var ownerLocks = gt as ICompanyKeyLocks;
        // The array order is the order the sources are offered: GT's server, then a folder, then
        // Google Drive, then OneDrive.
        return new IBackupSource[] {
            new GtBackupSource(gt),
            new FolderBackupSource(ownerLocks),
            new CloudBackupSource(CloudProvider.Google, apps(CloudProvider.Google), cloud?.Invoke(CloudProvider.Google), ownerLocks),
            new CloudBackupSource(CloudProvider.Microsoft, apps(CloudProvider.Microsoft), cloud?.Invoke(CloudProvider.Microsoft), ownerLocks),
        };
    }
}
