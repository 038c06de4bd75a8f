// CloudDriveDestination.cs
//
// The one shape of a place that keeps backups in a drive: each backup's manifest is read
// from the start of its file (a Range request — 16 KB of header, never the multi-megabyte
// file), an upload is checked against the local file by size and hash, and the oldest
// backups beyond the number kept are removed. What differs between providers is the
// subclasses.
//
// Retention prunes only ".gtbak" files; other files kept in the same folder as the
// backups therefore never get removed by it.

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>A drive folder used as the shop's backup destination.</summary>
public abstract class CloudDriveDestination : IBackupDestination
{
    /// <summary>How many bytes are read when a file's header is not where they said it is.</summary>
    public const int HeaderProbeBytes = 16 * 1024;

    protected CloudDriveDestination(CloudSession session, HttpClient http, int keep, string account)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(http);
        Session = session;
        Http = http;
        // At least one backup is always kept, so pruning can never empty the folder. A keep of 0
        // or less becomes 1.
        Keep = Math.Max(1, keep);
        Account = account ?? string.Empty;
    }

    /// <inheritdoc />
    public abstract JalmeTia.Core.Backup.BackupDestinationKind Kind { get; }

    protected CloudSession Session { get; }

    protected HttpClient Http { get; }

    /// <summary>How many backups are kept in the folder; older ones are removed after an upload.</summary>
    public int Keep { get; }

    /// <summary>The account the drive is signed in as, or empty.</summary>
    public string Account { get; }

    protected string DriveName => Session.DriveName;

    public string Name => Account.Length > 0 ? DriveName + " (" + Account + ")" : DriveName;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; numbers sent as strings are also
    /// accepted.
    /// </summary>
    protected static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Reaches the provider, and says who it is signed in as.</summary>
    public abstract Task<string> WhoAsync(CancellationToken cancellationToken = default);

    /// <summary>The backup folder's files, each never bigger than its size alone: no file body is read here.</summary>
    protected abstract Task<IReadOnlyList<CloudFile>> FilesAsync(CancellationToken cancellationToken);

    /// <summary>A file's first <paramref name="count"/> bytes — nothing more is ever asked for.</summary>
    protected abstract Task<byte[]> StartOfAsync(CloudFile file, int count, CancellationToken cancellationToken);

    /// <summary>A new file, from a local file, in the shape the provider takes.</summary>
    protected abstract Task<CloudFile> UploadAsync(string path, string name, CancellationToken cancellationToken);

    /// <summary>A file's own body, answered — not buffered; the caller copies it to disk and lets it go.</summary>
    protected abstract Task<HttpResponseMessage> DownloadAsync(CloudFile file, CancellationToken cancellationToken);

    protected abstract Task DeleteAsync(CloudFile file, CancellationToken cancellationToken);

    public async Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken = default)
    {
        var found = new List<StoredBackup>();
        var files = await FilesAsync(cancellationToken).ConfigureAwait(false);
        // Only ".gtbak" files are considered; other files in the folder are neither listed nor
        // read.
        foreach (var file in files.Where(f => f.Name.EndsWith(".gtbak", StringComparison.Ordinal)))
        {
            var header = await HeaderAsync(file, cancellationToken).ConfigureAwait(false);
            if (header is not null)
            {
                found.Add(new StoredBackup(file.Id, header.Manifest, file.Size, file.Sha256, file.CreatedAt));
            }
        }
        // Newest first by the time in the manifest, not by when the drive stored the file.
        return [.. found.OrderByDescending(b => b.Manifest.TakenAt)];
    }

    private async Task<EncryptedBackup.Header?> HeaderAsync(CloudFile file, CancellationToken cancellationToken)
    {
        var start = await StartOfAsync(file, HeaderProbeBytes, cancellationToken).ConfigureAwait(false);
        var header = EncryptedBackup.ReadHeader(start, out var needed);
        // A header longer than the 16 KB probe is read once more at the length ReadHeader asked
        // for. That second read happens only if it would get more bytes and stays within the
        // file's size. Otherwise the header stays null and ListAsync skips the file.
        if (header is null && needed > start.Length && needed <= file.Size)
        {
            header = EncryptedBackup.ReadHeader(await StartOfAsync(file, needed, cancellationToken).ConfigureAwait(false), out _);
        }
        return header;
    }

    public async Task<BackupPut> PutAsync(string file, BackupManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var size = new FileInfo(file).Length;
        var stored = await UploadAsync(file, EncryptedBackup.FileName(manifest.ToInfo()), cancellationToken).ConfigureAwait(false);
        // Size is always compared, but the hash only when the provider reported one; an empty
        // Sha256 skips it.
        if (stored.Size != size || (stored.Sha256.Length > 0 && stored.Sha256 != EncryptedBackup.HashFile(file)))
        {
            throw new BackupDestinationException(DriveName + " holds something other than what was sent (its size or hash differs).", null);
        }

        var removed = 0;
        var files = await FilesAsync(cancellationToken).ConfigureAwait(false);
        // Pruning runs only after the upload passed its size and hash check, so a bad upload never
        // costs an older backup. The new file is among those listed and counts toward Keep. Age
        // here is the drive's CreatedAt, not the manifest's TakenAt.
        foreach (var old in files
                     .Where(f => f.Name.EndsWith(".gtbak", StringComparison.Ordinal))
                     .OrderByDescending(f => f.CreatedAt)
                     .Skip(Keep))
        {
            await DeleteAsync(old, cancellationToken).ConfigureAwait(false);
            removed++;
        }

        var backup = new StoredBackup(stored.Id, manifest, stored.Size, stored.Sha256, stored.CreatedAt);
        var message = removed != 0
            ? string.Create(CultureInfo.InvariantCulture, $"stored in {Name}; {removed} older {(removed == 1 ? "backup" : "backups")} removed (keeping {Keep})")
            : "stored in " + Name;
        return new BackupPut(backup, message);
    }

    public async Task GetAsync(StoredBackup backup, string toFile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // An existing file is never overwritten; the caller must choose a fresh path.
        if (File.Exists(toFile))
        {
            throw new IOException(toFile + " already exists.");
        }

        // Only the stored backup's id, size, hash and time are known here; the name is left empty.
        var file = new CloudFile(backup.RemoteId, string.Empty, backup.SizeBytes, backup.FileSha256, backup.StoredAt);
        // The download goes to a side file that becomes toFile only after both the hash and the
        // manifest match. The finally removes it on any failure. After a successful Move it no
        // longer exists, so nothing is deleted.
        var partial = toFile + ".partial";
        try
        {
            // Both streams are disposed at the end of this block, so the side file is closed
            // before it is hashed and read.
            using (var response = await DownloadAsync(file, cancellationToken).ConfigureAwait(false))
            {
                await CloudSession.EnsureAsync(response, DriveName, "the download", cancellationToken).ConfigureAwait(false);
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = File.Create(partial);
                try
                {
                    await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    throw CloudSession.Failed(DriveName, ex);
                }
            }

            // As with upload, the hash check is skipped when no hash was stored. The manifest
            // check below still runs.
            if (backup.FileSha256.Length > 0 && EncryptedBackup.HashFile(partial) != backup.FileSha256)
            {
                throw new BackupDestinationException("The backup fetched from " + DriveName + " is not the file that was stored (the hash differs).", null);
            }
            var header = EncryptedBackup.ReadHeader(partial);
            if (header is null || !header.Manifest.Equals(backup.Manifest))
            {
                throw new BackupDestinationException("The file fetched from " + DriveName + " is not the backup it listed.", null);
            }
            File.Move(partial, toFile);
        }
        finally
        {
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    public async Task<string> TestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var who = await WhoAsync(cancellationToken).ConfigureAwait(false);
            // Listing reads every backup's header, so this also checks that headers can be read,
            // not just that the sign-in works.
            var count = (await ListAsync(cancellationToken).ConfigureAwait(false)).Count;
            return string.Create(CultureInfo.InvariantCulture, $"{DriveName} reached, signed in as {who}: {count} {(count == 1 ? "backup" : "backups")} there.");
        }
        catch (BackupDestinationException ex)
        {
            // Destination failures are reported as text instead of thrown. Any other exception
            // still propagates.
            return ex.Message;
        }
    }

    protected async Task<byte[]> RangeAsync(Uri uri, int count, CancellationToken cancellationToken)
    {
        using var response = await Session.SendAsync(
            Http,
            () => new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { Range = new RangeHeaderValue(0, count - 1) } },
            cancellationToken,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        await CloudSession.EnsureAsync(response, DriveName, "reading a backup's header", cancellationToken).ConfigureAwait(false);
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // A server may ignore the Range and send the whole body, so the answer is trimmed to
            // count bytes. For example, with count 16384 a full 5 MB body becomes its first 16384
            // bytes.
            return bytes.Length > count ? bytes[..count] : bytes;
        }
        catch (HttpRequestException ex)
        {
            throw CloudSession.Failed(DriveName, ex);
        }
    }

    protected async Task<T> ReadAsync<T>(HttpResponseMessage response, string what, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(response);
        await CloudSession.EnsureAsync(response, DriveName, what, cancellationToken).ConfigureAwait(false);
        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
            // A JSON "null" body deserializes to null and is treated as no answer.
            if (value is null)
            {
                throw new BackupDestinationException(DriveName + " answered " + what + " with nothing.", null);
            }
            return value;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new BackupDestinationException(DriveName + " answered " + what + " with something unreadable.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw CloudSession.Failed(DriveName, ex);
        }
    }
}
