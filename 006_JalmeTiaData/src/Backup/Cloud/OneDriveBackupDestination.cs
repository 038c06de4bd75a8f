using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>
/// Keeps the backups in the app's own folder in OneDrive, the one folder the app is allowed to see.
/// </summary>
/// <remarks>
/// Graph's resumable upload is what lets a backup go past the 4 MB a single PUT is allowed: we open a
/// session with Graph naming the file, then send it a piece at a time to the address Graph gave back.
/// </remarks>
public sealed class OneDriveBackupDestination : CloudDriveDestination
{
    /// <summary>How much of the backup to send in each request.</summary>
    public const int ChunkBytes = 10 * 1024 * 1024;

    public static readonly Uri Api = new("https://graph.microsoft.com/v1.0/");

    private int _chunkBytes;

    /// <summary>
    /// A chunkBytes of zero or less leaves the upload buffer empty, so callers keep it positive.
    /// </summary>
    public OneDriveBackupDestination(CloudSession session, HttpClient http, int keep = 30, string account = "", int chunkBytes = ChunkBytes) : base(session, http, keep, account) =>
        _chunkBytes = chunkBytes;

    public override BackupDestinationKind Kind => BackupDestinationKind.OneDrive;

    public override async Task<string> WhoAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Session.SendAsync(Http,
            () => new HttpRequestMessage(HttpMethod.Get, new Uri(Api, "me?$select=userPrincipalName,mail,displayName")),
            cancellationToken).ConfigureAwait(false);
        var me = await ReadAsync<Me>(response, "who is signed in", cancellationToken).ConfigureAwait(false);
        // Falls back from mail to sign-in name to display name, and to fixed wording when Graph
        // gives none.
        return me.Mail ?? me.UserPrincipalName ?? me.DisplayName ?? "the shop's account";
    }

    protected override async Task<IReadOnlyList<CloudFile>> FilesAsync(CancellationToken cancellationToken)
    {
        var files = new List<CloudFile>();
        // select= has to stay on the first page only: the next-page link Graph hands back already carries
        // it, and putting it on twice is an error rather than something it sorts out.
        Uri? next = new(Api, "me/drive/special/approot/children?$select=id,name,size,file,createdDateTime&$top=200");
        while (next is not null)
        {
            // Copied so the request factory, which may be called again on a retry, keeps this
            // page's address after next has moved on.
            var url = next;
            using var response = await Session.SendAsync(Http, () => new HttpRequestMessage(HttpMethod.Get, url), cancellationToken).ConfigureAwait(false);
            var page = await ReadAsync<Page>(response, "the list of backups", cancellationToken).ConfigureAwait(false);
            // Folders and other items without a file facet are left out, so only files count as
            // backups.
            files.AddRange((page.Value ?? Array.Empty<Item>()).Where(i => i.File is not null).Select(ToFile));
            // The next page is only followed when it stays on Graph's own host over https on the
            // default port; anything else ends the listing rather than sending the session
            // elsewhere.
            next = page.NextLink is not null && Uri.TryCreate(page.NextLink, UriKind.Absolute, out var link)
                && link.Host == Api.Host && link.Scheme == Uri.UriSchemeHttps && link.IsDefaultPort
                ? link : null;
        }
        return files;
    }

    /// <summary>
    /// Missing fields become empty or zero, and a missing date becomes the earliest possible one.
    /// </summary>
    private static CloudFile ToFile(Item i) => new(i.Id, i.Name ?? string.Empty, i.Size ?? 0,
        (i.File?.Hashes?.Sha256Hash ?? string.Empty).ToLowerInvariant(), i.CreatedDateTime ?? DateTimeOffset.MinValue);

    protected override Task<byte[]> StartOfAsync(CloudFile file, int count, CancellationToken cancellationToken) =>
        RangeAsync(new Uri(Api, "me/drive/items/" + Uri.EscapeDataString(file.Id) + "/content"), count, cancellationToken);

    protected override async Task<CloudFile> UploadAsync(string path, string name, CancellationToken cancellationToken)
    {
        Uri upload;
        using (var opened = await Session.SendAsync(Http,
            () => new HttpRequestMessage(HttpMethod.Post, new Uri(Api, "me/drive/special/approot:/" + Uri.EscapeDataString(name) + ":/createUploadSession"))
            {
                // "fail" rather than rename whatever it would have overwritten to "name 1": a name clash
                // only happens between two shops on the same account, and then the right answer is for
                // the user to notice rather than to look up which copy is which later.
                Content = JsonContent.Create(new Dictionary<string, object>
                    { ["item"] = new Dictionary<string, string> { ["@microsoft.graph.conflictBehavior"] = "fail" } })
            },
            cancellationToken).ConfigureAwait(false))
        {
            var session = await ReadAsync<UploadSession>(opened, "starting the upload", cancellationToken).ConfigureAwait(false);
            // The address Graph hands back must be one you can put data to — not somewhere a crafted response
            // could point the upload at.
            if (!Uri.TryCreate(session.UploadUrl, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps)
                throw new BackupDestinationException($"{DriveName} did not say where to send the backup.");
            upload = address;
        }

        var length = new FileInfo(path).Length;
        await using var source = File.OpenRead(path);
        // Sized to the file but never below one byte, so an empty file still gets an array; a 3 MB
        // file with 10 MB pieces gets a 3 MB buffer, and anything over 10 MB reuses one 10 MB
        // buffer.
        var buffer = new byte[(int)Math.Min(_chunkBytes, Math.Max(length, 1))];
        long sent = 0;
        while (true)
        {
            // Asks for a full buffer, or just the bytes still unsent on the last piece, so every
            // piece but the last is exactly the buffer's size.
            var took = await source.ReadAtLeastAsync(buffer, (int)Math.Min(buffer.Length, length - sent), throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
            using var piece = new ByteArrayContent(buffer, 0, took);
            // Inclusive byte range out of the whole length: the first 10 MB piece of a 25 MB file
            // is 0-10485759/26214400.
            piece.Headers.ContentRange = new ContentRangeHeaderValue(sent, sent + took - 1, length);
            piece.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            HttpResponseMessage result;
            // Sent on the plain client rather than through the session, since the upload address
            // carries its own authorisation; network failures are rethrown as the drive's own
            // error.
            try { result = await Http.PutAsync(upload, piece, cancellationToken).ConfigureAwait(false); }
            catch (HttpRequestException e) { throw CloudSession.Failed(DriveName, e); }
            using (result)
            {
                // While Graph still expects more it answers 202 with what it has so far; once the file is
                // whole it answers 201 with the file itself, carrying its checksum.
                sent += took;
                // The last piece's reply is read as the finished item rather than checked as a
                // 202, so its checksum and id come back to the caller.
                if (sent >= length)
                    return ToFile(await ReadAsync<Item>(result, "the upload", cancellationToken).ConfigureAwait(false));
                // Any reply but a success stops the upload here, naming how far it got in
                // invariant digits.
                await CloudSession.EnsureAsync(result, DriveName, string.Create(CultureInfo.InvariantCulture, $"a piece of the upload ({sent} of {length} bytes)"), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns as soon as headers arrive so the caller can stream the body; the caller owns and
    /// disposes the response.
    /// </summary>
    protected override Task<HttpResponseMessage> DownloadAsync(CloudFile file, CancellationToken cancellationToken) =>
        Session.SendAsync(Http,
            () => new HttpRequestMessage(HttpMethod.Get, new Uri(Api, "me/drive/items/" + Uri.EscapeDataString(file.Id) + "/content")),
            cancellationToken, HttpCompletionOption.ResponseHeadersRead);

    protected override async Task DeleteAsync(CloudFile file, CancellationToken cancellationToken)
    {
        using var response = await Session.SendAsync(Http,
            () => new HttpRequestMessage(HttpMethod.Delete, new Uri(Api, "me/drive/items/" + Uri.EscapeDataString(file.Id))),
            cancellationToken).ConfigureAwait(false);
        await CloudSession.EnsureAsync(response, DriveName, "removing an old backup", cancellationToken).ConfigureAwait(false);
    }

    // ---- the shapes of what Graph sends back ----

    private sealed record Me(string? UserPrincipalName, string? Mail, string? DisplayName);

    private sealed record UploadSession(string? UploadUrl);

    private sealed record Page(
        [property: JsonPropertyName("value")] IReadOnlyList<Item>? Value,
        [property: JsonPropertyName("@odata.nextLink")] string? NextLink);

    /// <summary>One backup as Graph describes it. <c>File</c> is only there on an item that is a file.</summary>
    private sealed record Item(string? Id, string? Name, long? Size, FileFacet? File, DateTimeOffset? CreatedDateTime);

    private sealed record FileFacet(Hashes? Hashes);

    /// <summary>Graph writes these in upper case; the rest of the app keeps them in lower.</summary>
    private sealed record Hashes(string? Sha256Hash);
}
