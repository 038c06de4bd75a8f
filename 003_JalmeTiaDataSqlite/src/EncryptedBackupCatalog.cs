using System.Security.Cryptography;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Backup;

namespace JalmeTia.Data.Sqlite;

// The encrypted copies one destination holds: lists them, and fetches one by downloading the packed file
// into a cache folder and decrypting it with the company data key.
public sealed class EncryptedBackupCatalog : IBackupCatalog
{
    // What the last call could not do, in a form a person can act on; null after a successful call.
    public string? LastProblem { get; private set; }

    public IBackupDestination Destination { get; }

    private readonly Func<byte[]?> _dataKey;
    private readonly string _cacheFolder;
    private readonly TimeSpan _timeout;

    public EncryptedBackupCatalog(
        IBackupDestination destination, Func<byte[]?> dataKey, string cacheFolder, TimeSpan? callTimeout = null)
    {
        // With no timeout given, each call to the destination may take up to five minutes.
        _timeout = callTimeout ?? TimeSpan.FromMinutes(5);
        Destination = destination;
        _dataKey = dataKey;
        _cacheFolder = cacheFolder;
    }

    public IReadOnlyList<BackupInfo> List()
    {
        try
        {
            using var cancelation = new CancellationTokenSource(_timeout);
            // The destination is reached synchronously; the token cancels a call that runs past
            // the timeout.
            var stored = Destination.ListAsync(cancelation.Token).GetAwaiter().GetResult();
            LastProblem = null;
            var catalog = new List<BackupInfo>();
            // Newest backups come first.
            catalog.AddRange(stored.Select(b => b.Manifest.ToInfo()).OrderByDescending(b => b.TakenAt));
            return catalog;
        }
        catch (Exception ex) when (ex is BackupDestinationException or OperationCanceledException or IOException)
        {
            LastProblem = ex is OperationCanceledException
                ? $"{Destination.Name} did not answer in time."
                : ex.Message;
            return [];
        }
    }

    /// <summary>
    /// Every copy here comes from this one destination, so the id is not looked at.
    /// </summary>
    public string Source(string id) => Destination.Name;

    public string? Fetch(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Directory.CreateDirectory(_cacheFolder);
        // The cache file is named by the id, and the id is also the hash of the decrypted file,
        // which lets a cached copy be checked.
        var rebuilt = Path.Combine(_cacheFolder, id + ".db");

        // A decrypted copy already in the cache is reused only while it still hashes to the id asked for.
        if (File.Exists(rebuilt) && string.Equals(BackupFile.Hash(rebuilt), id, StringComparison.Ordinal))
            return rebuilt;
        // A stale or half-written copy is removed before a new decrypt writes to the same path.
        DatabaseRestore.DeleteScratch(rebuilt);

        using var cancelation = new CancellationTokenSource(_timeout);
        StoredBackup stored;
        try
        {
            // Listing again finds the manifest for the id; a missing id becomes a destination
            // fault and null, not an exception.
            stored = Destination.ListAsync(cancelation.Token).GetAwaiter().GetResult()
                .FirstOrDefault(b => string.Equals(b.Manifest.Id, id, StringComparison.Ordinal))
                ?? throw new BackupDestinationException($"{Destination.Name} no longer lists that backup.", null);
        }
        catch (BackupDestinationException ex) { LastProblem = ex.Message; return null; }

        // The key is asked for only after the backup is known to exist, and a missing key throws
        // instead of returning null.
        var dataKey = _dataKey() ?? throw new InvalidOperationException(
            "That backup is encrypted, and this register cannot open the company data key to read it. " +
            "On a new computer, type the recovery key first.");
        try
        {
            var packed = Path.Combine(_cacheFolder, id + ".gtbak");
            try
            {
                // A packed copy is kept only while it still hashes like the manifest says; otherwise it is
                // downloaded again.
                var packedBad = File.Exists(packed) && stored.FileSha256.Length > 0 &&
                    !string.Equals(EncryptedBackup.HashFile(packed), stored.FileSha256, StringComparison.Ordinal);
                if (!File.Exists(packed) || packedBad)
                {
                    if (File.Exists(packed)) File.Delete(packed);
                    Destination.GetAsync(stored, packed, cancelation.Token).GetAwaiter().GetResult();
                }
                EncryptedBackup.Decrypt(packed, rebuilt, dataKey);
                LastProblem = null;
                return rebuilt;
            }
            catch (BackupTamperedException ex)
            {
                // A copy that failed here will fail the same way next time, so it is deleted.
                if (File.Exists(packed)) File.Delete(packed);
                LastProblem = ex.Message;
                throw new InvalidOperationException(
                    $"The backup from {Destination.Name} was refused: {ex.Message}", ex);
            }
            catch (BackupDestinationException ex)
            {
                LastProblem = ex.Message;
                throw new InvalidOperationException(ex.Message, ex);
            }
        }
        finally
        {
            // The key bytes are cleared on every path out, including failures.
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }
}
