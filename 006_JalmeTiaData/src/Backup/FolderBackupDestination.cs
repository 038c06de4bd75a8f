/*
 * Keeps encrypted backup files in a folder, finding them by reading each file's header and pruning
 * so that only the newest Keep remain. List is the shared core: PutAsync copies a file in, runs
 * Prune, then uses List to return the entry it just wrote, and TestAsync uses List for its count.
 * PutAsync turns IO and access errors into BackupDestinationException, while TestAsync returns
 * them as a message.
 */
using System.Globalization;

using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup;

/// <summary>
/// Keeps encrypted backups in a plain folder.
///
/// No server, no account, no secret to rotate. Useful behind a desktop sync
/// client, on a second drive, or on a network share - anywhere files land
/// somewhere safer than the till itself.
/// </summary>
public sealed class FolderBackupDestination : IBackupDestination
{
    public FolderBackupDestination(string folder, int keep = 30)
    {
        Folder = folder;
        // A keep of 0 or -5 becomes 1, so pruning always leaves at least one backup.
        Keep = Math.Max(1, keep);
    }

    public string Folder { get; }

    public int Keep { get; }

    public BackupDestinationKind Kind => BackupDestinationKind.Folder;

    public string Name => "Folder " + Folder;

    public Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(List());

    private IReadOnlyList<StoredBackup> List()
    {
        if (!Directory.Exists(Folder))
            return Array.Empty<StoredBackup>();

        var stored = new List<StoredBackup>();

        foreach (var path in Directory.EnumerateFiles(Folder, "*.gtbak"))
        {
            var header = EncryptedBackup.ReadHeader(path);
            if (header is null) continue; // not one of ours

            var info = new FileInfo(path);
            stored.Add(new StoredBackup(
                Path.GetFileName(path),
                header.Manifest,
                info.Length,
                string.Empty,
                new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)));
        }

        var ordered = new List<StoredBackup>();
        // Sorted newest first by the manifest's TakenAt time; files whose header could not be read
        // are already left out.
        ordered.AddRange(stored.OrderByDescending(b => b.Manifest.TakenAt));
        return ordered.AsReadOnly();
    }

    public Task<BackupPut> PutAsync(string file, BackupManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        try
        {
            Directory.CreateDirectory(Folder);

            var name = EncryptedBackup.FileName(manifest.ToInfo());
            var destination = Path.Combine(Folder, name);

            // The name comes from the manifest, so a second put of the same backup is refused
            // rather than overwriting it.
            if (File.Exists(destination))
                throw new BackupDestinationException(Name + " already has " + name + ".", null);

            // The copy lands under a .partial name first, which the *.gtbak listing skips, so a
            // half-copied file is never listed as a backup.
            var partial = destination + ".partial";
            // Overwriting replaces any .partial file left by an earlier failed copy.
            File.Copy(file, partial, overwrite: true);
            File.Move(partial, destination);

            var removed = Prune();
            // RemoteId holds the bare file name set in List, so it matches the name just written.
            var stored = List().First(b => b.RemoteId == name);

            // For example, removed = 1 gives "1 older backup removed (keeping 30)".
            var detail = removed != 0
                ? string.Create(CultureInfo.InvariantCulture,
                    $"stored in {Folder}; {removed} older {(removed == 1 ? "backup" : "backups")} removed (keeping {Keep})")
                : "stored in " + Folder;

            return Task.FromResult(new BackupPut(stored, detail));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new BackupDestinationException(Name + " could not be written: " + error.Message, error);
        }
    }

    private int Prune()
    {
        var removed = 0;
        // Ties on TakenAt go to the newer StoredAt; with 32 backups and Keep 30, the two oldest
        // are deleted.
        var stale = List().OrderByDescending(b => b.Manifest.TakenAt).ThenByDescending(b => b.StoredAt).Skip(Keep);

        foreach (var backup in stale)
        {
            File.Delete(Path.Combine(Folder, backup.RemoteId));
            removed++;
        }

        return removed;
    }

    public Task GetAsync(StoredBackup backup, string toFile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);

        // GetFileName drops any directory part of RemoteId, so the read stays inside Folder.
        var source = Path.Combine(Folder, Path.GetFileName(backup.RemoteId));
        if (!File.Exists(source))
            throw new BackupDestinationException(Name + " no longer has " + backup.RemoteId + ".", null);

        // Without overwrite, this throws if toFile already exists.
        File.Copy(source, toFile);
        return Task.CompletedTask;
    }

    public Task<string> TestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(Folder);

            // Prove the folder takes a write, not just that the path parses.
            var probe = Path.Combine(Folder, ".JalmeTia-write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            var count = List().Count;
            return Task.FromResult(string.Create(CultureInfo.InvariantCulture,
                $"{Folder} can be written; {count} {(count == 1 ? "backup" : "backups")} there."));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed test is reported as text instead of being thrown.
            return Task.FromResult(Folder + " cannot be written: " + error.Message);
        }
    }
}
