using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>Google Drive, through its REST API, in a folder of its own.</summary>
/// <remarks>Drive has no way to take a file along by name, so the backup goes by
/// identifier (Drive's own), found through the name it gave the file and the
/// checksum it computed over the upload.</remarks>
public sealed class GoogleDriveBackupDestination : CloudDriveDestination
{
    /// <summary>The API, which every Drive account uses.</summary>
    public static readonly Uri Api = new("https://www.googleapis.com/");

    /// <summary>The folder the backups go in - one the shop can see, so they can
    /// reach their backups where the rest of their files live.</summary>
    public const string FolderName = "GT-Mall-Manager backups";

    private const string FolderType = "application/vnd.google-apps.folder";
    /// <summary>
    /// Drive returns only the fields asked for; anything Item carries that is not named here comes
    /// back null.
    /// </summary>
    private const string FileFields = "id,name,size,sha256Checksum,createdTime";

    private string? _folder;

    public GoogleDriveBackupDestination(CloudSession session, HttpClient http,
        int keep = 30, string account = "")
        : base(session, http, keep, account) { }

    public override BackupDestinationKind Kind => BackupDestinationKind.GoogleDrive;

    public override async Task<string> WhoAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Session.SendAsync(Http, () => new HttpRequestMessage(HttpMethod.Get,
            new Uri(Api, "drive/v3/about?fields=user(emailAddress,displayName)")),
            cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        var about = await ReadAsync<About>(response, "who is signed in", cancellationToken).ConfigureAwait(false);
        // The email address is preferred, then the display name, then fixed wording when Drive
        // sends neither.
        return about.User?.EmailAddress ?? about.User?.DisplayName ?? "the shop's account";
    }

    /// <summary>The folder the backups go in - the one made on the first send,
    /// found another time.</summary>
    /// <remarks>Searched for before it is made, so a device that started life
    /// without one adopts it rather than making a second folder of the same
    /// name.</remarks>
    private async Task<string> FolderAsync(CancellationToken cancellationToken)
    {
        // Found or made once per instance, then reused for every later call.
        if (_folder is not null) return _folder;

        // Trashed folders are left out, so a folder in the bin is never reused; the mime type
        // keeps a plain file of the same name from being taken for the folder.
        var q = Uri.EscapeDataString($"name = '{FolderName}' and mimeType = '{FolderType}' and trashed = false");
        using (var found = await Session.SendAsync(Http, () => new HttpRequestMessage(HttpMethod.Get,
                   new Uri(Api, $"drive/v3/files?q={q}&spaces=drive&fields=files(id)")),
                   cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
        {
            var page = await ReadAsync<Page>(found, "the search for its folder", cancellationToken).ConfigureAwait(false);
            // Where several folders share the name, the first one Drive lists is used.
            if (page.Files is { Count: > 0 } matches) return _folder = matches[0].Id!;
        }

        // No parent is given, so the folder is made at the top of the account's Drive.
        using var made = await Session.SendAsync(Http, () => new HttpRequestMessage(HttpMethod.Post,
            new Uri(Api, "drive/v3/files?fields=id"))
        {
            Content = JsonContent.Create(new { name = FolderName, mimeType = FolderType }),
        }, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        var folder = await ReadAsync<Item>(made, "making its folder", cancellationToken).ConfigureAwait(false);
        return _folder = folder.Id!;
    }

    protected override async Task<IReadOnlyList<CloudFile>> FilesAsync(CancellationToken cancellationToken)
    {
        var folder = await FolderAsync(cancellationToken).ConfigureAwait(false);
        var q = Uri.EscapeDataString($"'{folder}' in parents and trashed = false");
        var files = new List<CloudFile>();
        string? page = null;
        do
        {
            // Pages of at most 100 are fetched until Drive stops returning a next-page token.
            var url = $"drive/v3/files?q={q}&spaces=drive&pageSize=100&fields=nextPageToken,files({FileFields})"
                + (page is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(page));
            using var response = await Session.SendAsync(Http, () => new HttpRequestMessage(HttpMethod.Get,
                new Uri(Api, url)), cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            var result = await ReadAsync<Page>(response, "the list of backups", cancellationToken).ConfigureAwait(false);
            // A page without a file list counts as empty rather than failing.
            files.AddRange((result.Files ?? Array.Empty<Item>()).Select(ToFile));
            page = result.NextPageToken;
        }
        while (page is not null);
        return files;
    }

    /// <summary>Names the identifier, the size when it knows one and the checksum
    /// when it has one.</summary>
    private static CloudFile ToFile(Item item) => new(
        item.Id!, item.Name ?? string.Empty, item.Size ?? 0,
        (item.Sha256Checksum ?? string.Empty).ToLowerInvariant(),
        item.CreatedTime ?? DateTimeOffset.MinValue);

    protected override Task<byte[]> StartOfAsync(CloudFile file, int count, CancellationToken cancellationToken)
        => RangeAsync(new Uri(Api, $"drive/v3/files/{Uri.EscapeDataString(file.Id)}?alt=media"), count, cancellationToken);

    /// <summary>One resumable upload: Drive names the session (where to send the
    /// bytes) from the start, and the file arrives in one request.</summary>
    protected override async Task<CloudFile> UploadAsync(string path, string name, CancellationToken cancellationToken)
    {
        var folder = await FolderAsync(cancellationToken).ConfigureAwait(false);
        // The length is taken once and declared twice, at the session start and on the upload
        // itself, so the two always agree.
        var size = new FileInfo(path).Length;
        Uri session;
        using (var started = await Session.SendAsync(Http, () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(Api, "upload/drive/v3/files?uploadType=resumable&fields=id,name,size,sha256Checksum,createdTime"))
            {
                Content = JsonContent.Create(new { name, parents = new[] { folder } }),
            };
            request.Headers.Add("X-Upload-Content-Type", "application/octet-stream");
            // Invariant culture keeps the digits plain whatever the machine's regional settings.
            request.Headers.Add("X-Upload-Content-Length", size.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return request;
        }, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
        {
            // Checked before the Location header is read, so a refused start reports Drive's error
            // rather than a missing upload address.
            await CloudSession.EnsureAsync(started, DriveName, "starting the upload", cancellationToken).ConfigureAwait(false);
            session = started.Headers.Location
                ?? throw new BackupDestinationException($"{DriveName} did not say where to send the backup.");
        }
        // Bytes are only ever sent to the API's own host; anywhere else is refused,
        // which keeps a token off a host it does not know.
        if (!session.IsAbsoluteUri || session.Scheme != Uri.UriSchemeHttps || session.Host != Api.Host)
            throw new BackupDestinationException($"{DriveName} said to send the backup somewhere other than Google's API, so it was not sent.");
        using var sent = await Session.SendAsync(Http, () =>
        {
            // The stream is opened inside the factory, so every request built from it reads the
            // file from its first byte rather than from where an earlier one stopped.
            var content = new StreamContent(File.OpenRead(path));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            content.Headers.ContentLength = size;
            return new HttpRequestMessage(HttpMethod.Put, session) { Content = content };
        }, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        return ToFile(await ReadAsync<Item>(sent, "the upload", cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Only the headers are awaited, so the body streams to the caller, who disposes of the
    /// response.
    /// </summary>
    protected override Task<HttpResponseMessage> DownloadAsync(CloudFile file, CancellationToken cancellationToken)
        => Session.SendAsync(Http, () =>
            new HttpRequestMessage(HttpMethod.Get, new Uri(Api, $"drive/v3/files/{Uri.EscapeDataString(file.Id)}?alt=media")),
            cancellationToken, HttpCompletionOption.ResponseHeadersRead);

    protected override async Task DeleteAsync(CloudFile file, CancellationToken cancellationToken)
    {
        using var response = await Session.SendAsync(Http, () =>
            new HttpRequestMessage(HttpMethod.Delete, new Uri(Api, $"drive/v3/files/{Uri.EscapeDataString(file.Id)}")),
            cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        await CloudSession.EnsureAsync(response, DriveName, "removing an old backup", cancellationToken).ConfigureAwait(false);
    }

    private sealed record Item(string? Id, string? Name, long? Size, string? Sha256Checksum, DateTimeOffset? CreatedTime);

    private sealed record Page(IReadOnlyList<Item>? Files, string? NextPageToken);

    private sealed record About(AboutUser? User);

    private sealed record AboutUser(string? EmailAddress, string? DisplayName);
}
