/*
 * A place backups are kept: list what is stored, put a local file with its manifest, copy a stored
 * backup back to a file, and test the destination.
 */
using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup;

public interface IBackupDestination
{
    BackupDestinationKind Kind { get; }

    string Name { get; }

    Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken = default);

    Task<BackupPut> PutAsync(string file, BackupManifest manifest, CancellationToken cancellationToken = default);

    Task GetAsync(StoredBackup backup, string toFile, CancellationToken cancellationToken = default);

    Task<string> TestAsync(CancellationToken cancellationToken = default);
}
