namespace JalmeTia.Data.Backup;

using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Site;
using JalmeTia.Data.Site;

/// <summary>A backup destination on GT's own server, reached over the register's signed site
/// connection. Besides backups it escrows the shop's locked company key, reports the shop's
/// registers, asks for a fresh start and adds registers.</summary>
public sealed class GtServerBackupDestination : IBackupDestination, ICompanyKeyLocks, IShopSite, ISiteRegisterAdding
{
private readonly ISignedSiteHttp http;
private readonly Func<bool>? networkUp;

/// <summary>The site's answers, read tolerantly: a field added later is ignored, never fatal.</summary>
private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
{
Converters = { new JsonStringEnumConverter() },
};

private sealed record ListReply(
IReadOnlyList<ItemReply> Items, PolicyReply? Policy);
private sealed record ItemReply(
string Id, BackupManifest? Manifest, long SizeBytes, string? FileSha256, DateTimeOffset StoredAt);
internal sealed record PolicyReply(
int Keep, long MaxBytes, long QuotaBytes, long UsedBytes, DateTimeOffset? NextUploadAfter);
private sealed record PutReply(
string Id, string FileSha256, long SizeBytes, DateTimeOffset StoredAt,
IReadOnlyList<string> Pruned, PolicyReply? Policy);
private sealed record ErrorReply(string? Error, PolicyReply? Policy, string? Reason = null);
private sealed record EscrowReply(string KeyId, bool Held, bool New);
private sealed record EscrowList(IReadOnlyList<EscrowItem> Items);
private sealed record EscrowItem(string KeyId, DateTimeOffset CreatedAt, DateTimeOffset? RetiredAt);
private sealed record LockStatusReply(IReadOnlyList<LockStatusItem> Items, bool OwnerCanConfirm);
private sealed record LockStatusItem(string KeyId, DateTimeOffset StoredAt, bool Stale);
private sealed record LockStoredReply(string KeyId, DateTimeOffset StoredAt);
private sealed record LockFetchReply(IReadOnlyList<LockedCompanyKey>? Items);
private sealed record FactsBackupReply(DateTimeOffset TakenAt, int Register, string RegisterName, bool RegisterSeated);
private sealed record FactsRegisterReply(int? Number, string Name, DateTimeOffset? LastSeenAt, string? Version);
private sealed record FactsReply(FactsBackupReply? Backup, IReadOnlyList<FactsRegisterReply>? Registers, string? MinimumVersion);
private sealed record FreshReply(IReadOnlyList<FactsRegisterReply>? Retired, bool Instructions);
private sealed record FreshAskedReply(string RequestId, string Status, string SentTo, DateTimeOffset ExpiresAt);
private sealed record FreshStateReply(string RequestId, string Status, string? Reason, IReadOnlyList<FactsRegisterReply>? Retired, bool? Instructions);
private sealed record AddedReply(AddedRegisterReply Register, AddedReplacedReply? Replaced);
private sealed record AddedRegisterReply(string Name, int Seat);
private sealed record AddedReplacedReply(string Name, int? Station);

/// <summary>What GT's server reported about its retention and quota for this key.</summary>
public sealed record BackupPolicy(int Keep, long MaxBytes, long QuotaBytes, long UsedBytes, DateTimeOffset? NextUploadAfter)
{
internal static BackupPolicy From(PolicyReply p) => new(p.Keep, p.MaxBytes, p.QuotaBytes, p.UsedBytes, p.NextUploadAfter);

public string Describe() => string.Create(
CultureInfo.InvariantCulture,
$"keeps {this.Keep}; {this.UsedBytes / 1048576.0:N1} MB of {this.QuotaBytes / 1048576.0:N0} MB used");
}

/// <summary>The site's escrow of the shop's locked company key: <c>GET</c> reports what is held,
/// <c>PUT</c> stores a copy.</summary>
private const string CompanyKeyPath = "/api/v1/company-key/locked";

/// <param name="site">This shop's signed site connection; keys and registration are its job.</param>
/// <param name="networkUp">Whether this computer has any network at all (default: what the OS
/// reports), so <see cref="Send"/> can tell an offline computer from an unreachable site.</param>
public GtServerBackupDestination(ISignedSiteHttp site, Func<bool>? networkUp = null)
{
this.http = site;
this.networkUp = networkUp;
}

public BackupDestinationKind Kind => BackupDestinationKind.GtServer;

public string Name => "GT server";

/// <summary>What GT's server answered for its own quota — known only after a <see cref="ListAsync"/>
/// or a successful <see cref="PutAsync"/>.</summary>
public BackupPolicy? Policy { get; private set; }

public async Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken = default)
{
using var response = await this.Send(
HttpMethod.Get, "/api/v1/backups", content: null, SignedSiteHttp.EmptyBodyHash, cancellationToken: cancellationToken).ConfigureAwait(false);
var reply = await ReadAsync<ListReply>(response, cancellationToken).ConfigureAwait(false);
// Each list refreshes Policy, so a later Describe reflects the quota as of the last listing.
this.Policy = BackupPolicy.From(reply.Policy);
return [.. reply.Items.Select(i => new StoredBackup(i.Id, i.Manifest, i.SizeBytes, i.FileSha256, i.StoredAt))];
}

/// <summary>Uploads one backup file with its manifest and checks that the server stored exactly
/// the bytes that were sent.</summary>
public async Task<BackupPut> PutAsync(string file, BackupManifest manifest, CancellationToken cancellationToken = default)
{
ArgumentNullException.ThrowIfNull(manifest);
var json = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
// The manifest hash is taken over the exact bytes sent in the header, so the query string and the
// header name the same serialization; re-serializing separately could differ.
var manifestHash = Convert.ToHexStringLower(SHA256.HashData(json));
// Both hashes, and the size, are taken before the upload opens: a failure here is this
// register's own disk, not the site's.
var localSha256 = EncryptedBackup.HashFile(file);
// Size and hash come from the same file before it is opened for upload; the server's reply is
// compared against both.
var localSize = new FileInfo(file).Length;
using var content = new StreamContent(File.OpenRead(file));
content.Headers.ContentType = new("application/octet-stream");
// A stream content has no length of its own, so it is set from the file size taken above.
content.Headers.ContentLength = localSize;
// The body hash passed for signing is the file's SHA-256, not a hash of the stream, so the file
// must not change between hashing and sending.
using var response = await this.Send(
HttpMethod.Post, $"/api/v1/backups?manifest={manifestHash}&file={localSha256}", content, localSha256,
new Dictionary<string, string> { ["X-Backup-Manifest"] = Convert.ToBase64String(json) }, cancellationToken).ConfigureAwait(false);
// This status is read before ReadAsync, which would otherwise word it as the general throttled
// message and lose the next-upload time.
if (response.StatusCode == HttpStatusCode.TooManyRequests)
{
// The server answers 429 when it already holds a recent backup from this register; its
// policy says when the next one is taken.
var refused = await TryReadAsync<ErrorReply>(response, cancellationToken).ConfigureAwait(false);
var when = refused?.Policy?.NextUploadAfter;
throw new BackupDestinationException(
when is { } m ? $"GT server already has tonight's backup; the next is taken after {m.ToLocalTime().ToString("d MMM, h:mm tt", CultureInfo.InvariantCulture)}." : "GT server already has tonight's backup.")
{ AlreadyHasTonights = true, RetryAfter = when };
}
var reply = await ReadAsync<PutReply>(response, cancellationToken).ConfigureAwait(false);
// Both the hash (ordinal, lowercase hex as produced locally) and the byte count must match; a
// server that stored a truncated or altered file is treated as a failed put.
if (!string.Equals(reply.FileSha256, localSha256, StringComparison.Ordinal) || reply.SizeBytes != localSize)
{
throw new BackupDestinationException("GT server stored something other than what was sent (the hash differs).");
}
// Policy is only updated after the stored bytes check out, so a rejected put leaves the previous
// policy in place.
this.Policy = BackupPolicy.From(reply.Policy);
var backup = new StoredBackup(reply.Id, manifest, reply.SizeBytes, reply.FileSha256, reply.StoredAt);
var detail = reply.Pruned.Count > 0
? $"stored on the GT server; {reply.Pruned.Count} older removed there ({this.Policy.Describe()})"
: $"stored on the GT server ({this.Policy.Describe()})";
return new BackupPut(backup, detail);
}

/// <summary>Streams the stored bytes to <paramref name="toFile"/> through a <c>.partial</c> file
/// and checks them against the listed hash and the hash the server sends with them. A mismatch
/// throws instead of leaving a wrong file in place. The response cap is the backup's own size.</summary>
public async Task GetAsync(StoredBackup backup, string toFile, CancellationToken cancellationToken = default)
{
ArgumentNullException.ThrowIfNull(backup);
// Refusing an existing target keeps File.Move below from failing after the whole download, and
// never overwrites a file.
if (File.Exists(toFile))
{
throw new IOException($"{toFile} already exists.");
}
using var response = await this.Send(
HttpMethod.Get, $"/api/v1/backups/{Uri.EscapeDataString(backup.RemoteId)}", content: null, SignedSiteHttp.EmptyBodyHash, cancellationToken: cancellationToken,
maxResponseBytes: Math.Max(0L, backup.SizeBytes)).ConfigureAwait(false);
// Non-success answers are thrown before any partial file is created.
await Refused(response, cancellationToken).ConfigureAwait(false);
var partial = toFile + ".partial";
try
{
try
{
// The streams are disposed before hashing, so the partial file is fully flushed and closed when
// HashFile reads it.
await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
await using var target = File.Create(partial);
await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
}
catch (HttpRequestException ex)
{
throw new BackupDestinationException(
$"The backup could not be fetched from the GT server whole ({ex.Message}).", ex)
{ Retryable = true };
}
// Without the header the listed hash stands in for it, so the check then compares against the
// listing alone.
var headerHash = response.Headers.TryGetValues("X-Backup-Sha256", out var values)
? values.FirstOrDefault()
: backup.FileSha256;
var localHash = EncryptedBackup.HashFile(partial);
// The file must match both the listing and the header; either one differing throws and leaves no
// file at toFile.
if (!string.Equals(localHash, backup.FileSha256, StringComparison.Ordinal)
|| !string.Equals(localHash, headerHash, StringComparison.Ordinal))
{
throw new BackupDestinationException("The backup fetched from the GT server is not the file that was stored (the hash differs).");
}
// The move happens only after both checks pass, so toFile never holds unchecked bytes.
File.Move(partial, toFile);
}
finally
{
// After a successful move the partial no longer exists; on any failure, including cancellation, it
// is deleted here.
if (File.Exists(partial))
{
File.Delete(partial);
}
}
}

/// <summary>The Settings connection check: lists the stored backups and reports how many there
/// are, or the destination's own wording of why it could not.</summary>
public async Task<string> TestAsync(CancellationToken cancellationToken = default)
{
try
{
var stored = await this.ListAsync(cancellationToken).ConfigureAwait(false);
// Policy was just set by ListAsync, so Describe has the fresh quota.
return $"GT server reached: {stored.Count} {(stored.Count == 1 ? "backup" : "backups")} held ({this.Policy?.Describe()}).";
}
catch (BackupDestinationException ex)
{
// The refusal's own wording is the status line.
return ex.Message;
}
}

/// <summary>Escrows a sealed key under its key ID; answers whether the site holds it.</summary>
public async Task<bool> EscrowAsync(string keyId, string sealedKey, CancellationToken cancellationToken = default)
{
var body = JsonSerializer.SerializeToUtf8Bytes(new { keyId, key = sealedKey }, Json);
using var content = new ByteArrayContent(body);
content.Headers.ContentType = new("application/json");
using var response = await this.Send(
HttpMethod.Post, "/api/v1/escrow", content, Convert.ToHexStringLower(SHA256.HashData(body)), cancellationToken: cancellationToken).ConfigureAwait(false);
return (await ReadAsync<EscrowReply>(response, cancellationToken).ConfigureAwait(false)).Held;
}

/// <summary>The key IDs escrowed to GT's server for this shop (empty before anything was sent).</summary>
public async Task<IReadOnlyList<string>> EscrowedKeyIdsAsync(CancellationToken cancellationToken = default)
{
using var response = await this.Send(
HttpMethod.Get, "/api/v1/escrow", content: null, SignedSiteHttp.EmptyBodyHash, cancellationToken: cancellationToken).ConfigureAwait(false);
return [.. (await ReadAsync<EscrowList>(response, cancellationToken).ConfigureAwait(false)).Items.Select(i => i.KeyId)];
}

/// <summary>Which key IDs have a locked copy on GT's site, when each was stored and whether it is
/// stale, and whether the owner can confirm a new one.</summary>
public async Task<CompanyKeyLockStatus> CompanyKeyLockStatusAsync(CancellationToken cancellationToken = default)
{
using var response = await this.Send(
HttpMethod.Get, CompanyKeyPath, content: null, SignedSiteHttp.EmptyBodyHash, cancellationToken: cancellationToken).ConfigureAwait(false);
var reply = await ReadAsync<LockStatusReply>(response, cancellationToken).ConfigureAwait(false);
// Key IDs are opaque; they are matched exactly.
var protectedCopies = new Dictionary<string, HeldCopy>(StringComparer.Ordinal);
// A missing item list is read as empty; a duplicate key ID keeps its first entry instead of
// throwing.
foreach (var item in reply.Items ?? [])
{
protectedCopies.TryAdd(item.KeyId, new HeldCopy(item.StoredAt, item.Stale));
}
return new CompanyKeyLockStatus(protectedCopies, reply.OwnerCanConfirm);
}

/// <summary>Stores <paramref name="locked"/> on GT's site under its key ID, confirmed by the
/// owner's code. Refusals the owner can act on are thrown as named refusals (see
/// <see cref="OwnerRefused"/>).</summary>
public async Task<DateTimeOffset> StoreCompanyKeyLockAsync(LockedCompanyKey locked, string ownerCode, CancellationToken cancellationToken = default)
{
ArgumentNullException.ThrowIfNull(locked);
// The owner code is stripped of all whitespace first, so a code typed as "123 456" is sent as
// "123456".
var body = JsonSerializer.SerializeToUtf8Bytes(new { keyId = locked.KeyId, kdf = locked.Kdf, packageAesKey = locked.Locked, ownerCode = OwnerCode(ownerCode) }, Json);
using var response = await this.SendJson(HttpMethod.Put, CompanyKeyPath, body, cancellationToken).ConfigureAwait(false);
// Owner-code refusals are checked before ReadAsync so they arrive as named refusals rather than
// general wording.
await OwnerRefused(response, cancellationToken).ConfigureAwait(false);
var reply = await ReadAsync<LockStoredReply>(response, cancellationToken).ConfigureAwait(false);
if (!string.Equals(reply.KeyId, locked.KeyId, StringComparison.Ordinal))
{
// A reply naming a different key than the one sent is the site misbehaving.
throw new BackupDestinationException("GT's site stored a copy of another key than the one sent.");
}
return reply.StoredAt;
}

/// <summary>Every locked key copy GT's site holds for this shop, opened with the owner's code;
/// empty, not an error, when none was stored.</summary>
public async Task<IReadOnlyList<LockedCompanyKey>> FetchCompanyKeyLocksAsync(string ownerCode, CancellationToken cancellationToken = default)
{
var body = JsonSerializer.SerializeToUtf8Bytes(new { ownerCode = OwnerCode(ownerCode) }, Json);
using var response = await this.SendJson(HttpMethod.Post, "/api/v1/company-key/locked/open", body, cancellationToken).ConfigureAwait(false);
await OwnerRefused(response, cancellationToken).ConfigureAwait(false);
// A missing item list means nothing stored and becomes an empty list.
return (await ReadAsync<LockFetchReply>(response, cancellationToken).ConfigureAwait(false)).Items ?? [];
}

/// <summary>Converts the wire record to a <see cref="ShopFactsRegister"/>.</summary>
private static ShopFactsRegister Of(FactsRegisterReply r) => new(r.Number, r.Name ?? string.Empty, r.LastSeenAt, r.Version);

/// <summary>This shop's registers, the latest backup the site holds for it, and the minimum
/// version the site accepts.</summary>
public async Task<ShopFacts> ShopFactsAsync(CancellationToken cancellationToken = default)
{
using var response = await this.Send(
HttpMethod.Get, "/api/v1/shop/facts", content: null, SignedSiteHttp.EmptyBodyHash, cancellationToken: cancellationToken).ConfigureAwait(false);
var reply = await ReadAsync<FactsReply>(response, cancellationToken).ConfigureAwait(false);
var backup = reply.Backup is { } b ? new ShopFactsBackup(b.TakenAt, b.Register, b.RegisterName, b.RegisterSeated) : null;
// A missing register list becomes empty; a missing backup becomes null rather than an error.
return new(backup, [.. (reply.Registers ?? []).Select(Of)], reply.MinimumVersion);
}

/// <summary>Asks the site to start this shop over, confirmed by the owner's code; the site then
/// emails a link, and nothing changes until it is followed. The returned request id is how the
/// request is followed afterwards (see <see cref="FreshStartStateAsync"/>).</summary>
public async Task<FreshStartAsked> StartFreshAsync(string ownerCode, CancellationToken cancellationToken = default)
{
var body = JsonSerializer.SerializeToUtf8Bytes(new { ownerCode = OwnerCode(ownerCode) }, Json);
using var response = await this.SendJson(HttpMethod.Post, "/api/v1/shop/start-fresh", body, cancellationToken).ConfigureAwait(false);
await OwnerRefused(response, cancellationToken).ConfigureAwait(false);
var reply = await ReadAsync<FreshAskedReply>(response, cancellationToken).ConfigureAwait(false);
// The id is validated here too, so a returned id can later pass FreshPath without throwing.
if (reply.RequestId is not { Length: > 0 } id || !FreshRequestId(id))
{
// A site that says "asked" but names nothing to follow is the site failing.
throw new BackupDestinationException("GT's site answered the fresh start without a request to wait on.");
}
return new FreshStartAsked(id, reply.SentTo, reply.ExpiresAt);
}

/// <summary>A fresh start's request id: 26 characters of A-Z and 0-9, checked before it is ever
/// put inside a path.</summary>
private static bool FreshRequestId(string id) => id.Length == 26 && id.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9');

/// <summary>A fresh-start request's own path; refuses anything that is not a request id.</summary>
private static string FreshPath(string requestId)
{
// The id is checked before it is built into the path, so a caller cannot reach another endpoint
// through it.
if (!FreshRequestId(requestId))
{
throw new ArgumentException("Not a fresh start's request id.", nameof(requestId));
}
return $"/api/v1/shop/start-fresh/{requestId}";
}

/// <summary>Maps the site's status word to <see cref="FreshStartStatus"/>; a word this client does
/// not know becomes <see cref="FreshStartStatus.Unknown"/> with the word as its detail.</summary>
private static FreshStartState Of(FreshStateReply reply)
{
var status = reply.Status switch
{
"pending" => FreshStartStatus.Pending,
"done" => FreshStartStatus.Done,
"refused" => FreshStartStatus.Refused,
"expired" => FreshStartStatus.Expired,
"superseded" => FreshStartStatus.Superseded,
"cancelled" => FreshStartStatus.Cancelled,
"failed" => FreshStartStatus.Failed,
_ => FreshStartStatus.Unknown,
};
// For a known status the site's reason is the detail; for an unknown one the raw status word is
// kept so it can be shown.
var detail = status == FreshStartStatus.Unknown ? (reply.Status ?? string.Empty) : reply.Reason!;
// Retired registers and instructions are only carried for a finished start; every other state has
// none.
return new FreshStartState(status, detail, status == FreshStartStatus.Done
? new StartedFresh([.. (reply.Retired ?? []).Select(Of)], reply.Instructions ?? false)
: null);
}

/// <summary>Looks up a fresh start's last state; a request the site does not know is reported as
/// such rather than as a refusal.</summary>
public async Task<FreshStartState> FreshStartStateAsync(string requestId, CancellationToken cancellationToken = default)
{
var path = FreshPath(requestId);
using var response = await this.Send(
HttpMethod.Get, path, content: null, SignedSiteHttp.EmptyBodyHash, cancellationToken: cancellationToken).ConfigureAwait(false);
// The unknown-request check comes before ReadAsync, which would otherwise throw the general 404
// wording.
return await NoSuchRequest(response, cancellationToken).ConfigureAwait(false)
?? Of(await ReadAsync<FreshStateReply>(response, cancellationToken).ConfigureAwait(false));
}

/// <summary>Withdraws a fresh start before it has been confirmed, and reports the request's
/// state afterwards.</summary>
public async Task<FreshStartState> CancelFreshStartAsync(string requestId, CancellationToken cancellationToken = default)
{
var path = FreshPath(requestId);
using var response = await this.SendJson(
HttpMethod.Post, path + "/cancel", Encoding.UTF8.GetBytes("{}"), cancellationToken).ConfigureAwait(false);
return await NoSuchRequest(response, cancellationToken).ConfigureAwait(false)
?? Of(await ReadAsync<FreshStateReply>(response, cancellationToken).ConfigureAwait(false));
}

/// <summary>A 404 whose body names <c>no-such-request</c> is the site not knowing the request,
/// read here before the general refusal wording takes over.</summary>
private static async Task<FreshStartState?> NoSuchRequest(HttpResponseMessage response, CancellationToken cancellationToken)
{
var unknown = response.StatusCode == HttpStatusCode.NotFound
&& (await TryText(response, cancellationToken).ConfigureAwait(false)).Contains("no-such-request", StringComparison.Ordinal);
return unknown ? new FreshStartState(FreshStartStatus.Gone, null, null) : null;
}

/// <summary>Approves a newly installed computer as one of this shop's registers, by the code it
/// shows. Every refusal is thrown as an <see cref="AddRegisterRefusedException"/> saying that
/// nothing was added and what to do next.</summary>
public async Task<SiteAddedRegister> AddRegisterAsync(string code, string? replacesPublicKey, string? adminName, CancellationToken cancellationToken = default)
{
// A null code becomes empty and surrounding spaces are trimmed; inner characters are left as
// typed.
var body = JsonSerializer.SerializeToUtf8Bytes(new { code = (code ?? string.Empty).Trim(), replacesPublicKey, adminName }, Json);
HttpResponseMessage response;
try
{
response = await this.SendJson(HttpMethod.Post, "/api/v1/activation/approve", body, cancellationToken).ConfigureAwait(false);
}
catch (BackupDestinationException ex) when (ex.InnerException is SiteCallHeldException or SiteAnswerTooLargeException)
{
// A held call or an oversized answer: nothing was added, and the connection's own words say why.
throw new AddRegisterRefusedException(AddRegisterRefusal.Other, ex.Message);
}
// The response is disposed on every path below, including the thrown refusals.
using (response)
{
if (!response.IsSuccessStatusCode)
{
throw await AddRefused(response, cancellationToken).ConfigureAwait(false);
}
try
{
var reply = await response.Content.ReadFromJsonAsync<AddedReply>(Json, cancellationToken).ConfigureAwait(false);
if (reply is null)
{
// A 2xx with nothing readable may or may not have added anything.
throw new AddRegisterRefusedException(AddRegisterRefusal.Other,
"GT's site answered, but not in a way this register reads - it may have added the computer. Look at the Registers page on GT's site before trying again.");
}
// Missing register fields fall back to an empty name and seat 0 instead of failing after a
// possibly successful add.
return new SiteAddedRegister(reply.Register?.Name ?? string.Empty, reply.Register?.Seat ?? 0, reply.Replaced?.Name, reply.Replaced?.Station);
}
catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
{
throw new AddRegisterRefusedException(AddRegisterRefusal.Other,
"GT's site answered, but not in a way this register reads - it may have added the computer. Look at the Registers page on GT's site before trying again.");
}
}
}

/// <summary>Words a non-success answer to <see cref="AddRegisterAsync"/> as the refusal to throw.</summary>
private static async Task<AddRegisterRefusedException> AddRefused(HttpResponseMessage response, CancellationToken cancellationToken)
{
var raw = await TryText(response, cancellationToken).ConfigureAwait(false);
var status = (int)response.StatusCode;
// The challenge check comes first, since a firewall page carries its own status and would
// otherwise be read as the site's refusal.
if (SiteClient.IsChallenge(response, raw))
{
// A firewall challenge page, not the site itself.
return new AddRegisterRefusedException(AddRegisterRefusal.NotThisRegister, "The GT site's firewall stopped this register. Ask GT to check the site's Cloudflare rule.");
}
var answer = new SiteResponse(SiteOutcome.Answered, response.StatusCode, raw, string.Empty);
var error = answer.Read<ErrorReply>();
// An empty reason counts as none, so the fixed wording below is used.
var reason = error?.Reason is { Length: > 0 } r ? r : null;
return status switch
{
400 => new AddRegisterRefusedException(AddRegisterRefusal.Other, reason ?? "GT's site could not read what this register sent, so nothing was added. Check the code against the new computer's screen and try again."),
401 or 403 when answer.Refusal is SiteRefusal.UnknownKey or SiteRefusal.RevokedKey
=> new AddRegisterRefusedException(AddRegisterRefusal.NotThisRegister, SiteRefusals.Explain(answer.Refusal) + " Nothing was added."),
403 when error?.Error?.StartsWith("no-seat", StringComparison.Ordinal) == true
=> new AddRegisterRefusedException(AddRegisterRefusal.NoSeat, "This register holds none of the shop's paid places just now, so it cannot add another. Add the new computer on GT's site, or from a register that is paid for."),
401 or 403 => new AddRegisterRefusedException(AddRegisterRefusal.NotThisRegister, "GT's site would not take this register's request, so nothing was added. Add the new computer on GT's site instead, or ask GT."),
409 => new AddRegisterRefusedException(
error?.Error switch
{
"activation-unknown" => AddRegisterRefusal.UnknownCode,
"no-seat" => AddRegisterRefusal.NoSeat,
"replaces-unknown" => AddRegisterRefusal.ReplacesUnknown,
"wrong-kind" => AddRegisterRefusal.WrongKind,
"email-unconfirmed" => AddRegisterRefusal.EmailUnconfirmed,
_ => AddRegisterRefusal.Other,
},
reason ?? "GT's site would not add that computer."),
// Nothing moved on the licence; it can be tried again.
429 or >= 500 => new AddRegisterRefusedException(AddRegisterRefusal.TryLater, "GT's site could not add it just now - try again in a minute."),
_ => new AddRegisterRefusedException(AddRegisterRefusal.Other,
string.Format(CultureInfo.InvariantCulture, "GT's site answered {0}, so nothing was added. Try again in a minute, or add the new computer on GT's site.", status)),
};
}

private static string OwnerCode(string ownerCode) => new([.. (ownerCode ?? string.Empty).Where(c => !char.IsWhiteSpace(c))]);

/// <summary>A small JSON body through this class's own <see cref="Send"/>.</summary>
private Task<HttpResponseMessage> SendJson(HttpMethod method, string path, byte[] body, CancellationToken cancellationToken)
{
var content = new ByteArrayContent(body);
content.Headers.ContentType = new("application/json");
return this.Send(method, path, content, Convert.ToHexStringLower(SHA256.HashData(body)), cancellationToken: cancellationToken);
}

/// <summary>Named refusals for the owner-code answers (409, 422 and 429) a caller can act on;
/// any other status is left to the general reading.</summary>
private static async Task OwnerRefused(HttpResponseMessage response, CancellationToken cancellationToken)
{
// Only these three statuses are read here; anything else, success or failure, goes on to ReadAsync
// and Refused.
if (response.StatusCode is not (HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity or HttpStatusCode.TooManyRequests))
{
return;
}
var error = await TryReadAsync<ErrorReply>(response, cancellationToken).ConfigureAwait(false);
Exception refusal = error?.Error switch
{
"start-fresh-refused" => new StartFreshRefusedException(error.Reason is { Length: > 0 } r ? r : "GT's site would not start the shop fresh."),
"mail-not-sent" => new StartFreshRefusedException(error.Reason is { Length: > 0 } m ? m : "GT's site could not email the owner just now, so nothing was started. Try again later."),
"owner-code" => new CompanyKeyRefusedException(CompanyKeyRefusal.WrongCode, "GT's site did not take that code. Type the 6-digit code your authenticator app shows now (each code works once)."),
"too-many-wrong-codes" => new CompanyKeyRefusedException(CompanyKeyRefusal.TooMany, "Too many wrong codes have been typed for this shop's key. GT's site takes no more for a while - try again in an hour."),
"too-many-fetches" => new CompanyKeyRefusedException(CompanyKeyRefusal.TooMany, "This shop's key has been fetched too often in the last hour. Try again in an hour, or type the recovery key."),
"owner-two-step-not-set-up" => new CompanyKeyRefusedException(CompanyKeyRefusal.OwnerTwoStepNotSetUp, "The owner's two-step sign-in is not set up on GT's site. Sign in there to set it up, then try again."),
"unknown-key-id" => new CompanyKeyRefusedException(CompanyKeyRefusal.UnknownKey, "GT's site does not know this shop's key yet (it holds no backup made under it, and no escrow copy). Back up to GT's server once (Alt-B), then lock it."),
_ => response.StatusCode == HttpStatusCode.TooManyRequests
? new BackupDestinationException(ThrottledWords) { Answered = true }
: new BackupDestinationException($"GT's site answered {(int)response.StatusCode}: {error?.Error ?? response.ReasonPhrase}") { Answered = true },
};
throw refusal;
}

/// <summary>The wording this client uses for every throttled (429) answer.</summary>
public static string ThrottledWords => SiteRefusals.Explain(SiteRefusal.Throttled) + " It can be asked again in a few minutes.";

/// <summary>Sends through the signed site connection and turns transport failures into
/// <see cref="BackupDestinationException"/> wording. A caller's own cancellation passes through
/// unchanged.</summary>
private async Task<HttpResponseMessage> Send(
HttpMethod method, string path, HttpContent? content, string bodyHash, IReadOnlyDictionary<string, string>? headers = null,
CancellationToken cancellationToken = default, long maxResponseBytes = 2097152L)
{
try
{
return await this.http.SendAsync(method, path, content, bodyHash, headers, cancellationToken, maxResponseBytes).ConfigureAwait(false);
}
catch (SiteCallHeldException ex)
{
// The held call's own words, re-worded only as this destination's exception.
throw new BackupDestinationException(ex.Message, ex);
}
catch (SiteAnswerTooLargeException ex)
{
throw new BackupDestinationException($"GT server answered with more than this register takes ({ex.Message}).", ex) { Retryable = true };
}
catch (HttpRequestException ex)
{
// Whether this computer has any network at all decides between "offline" and "the site
// could not be reached"; a request that never left is not worth retrying.
var networkUp = (this.networkUp ?? NetworkUp).Invoke();
var failure = SiteFailure.Of(new SiteResponse(SiteOutcome.Offline, null, string.Empty, ex.Message) { Error = ex, NetworkAvailable = networkUp });
throw new BackupDestinationException(failure.Summary + " (" + failure.Detail + ")", ex)
{
Unreachable = !networkUp || NeverReached(ex),
Retryable = networkUp && !NeverReached(ex),
};
}
catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
{
throw new BackupDestinationException(new SiteFailure(SiteFailureKind.TimedOut, "no answer in time").Summary, ex) { Retryable = true };
}
}

/// <summary>Whether the failure shows the request never reached the site: name resolution,
/// connection or proxy tunnel errors, or a socket or timeout failure underneath.</summary>
internal static bool NeverReached(HttpRequestException ex)
{
return ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError
|| ex.InnerException is SocketException or TimeoutException;
}

/// <summary>Whether this computer has any network available; counts as up when the OS cannot
/// answer.</summary>
private static bool NetworkUp()
{
try
{
return NetworkInterface.GetIsNetworkAvailable();
}
catch (NetworkInformationException)
{
// When the OS cannot say, the network counts as up, so the failure is reported as the site being
// unreachable rather than offline.
return true;
}
}

/// <summary>Throws this destination's wording for a non-success answer; does nothing for a
/// success.</summary>
private static async Task Refused(HttpResponseMessage response, CancellationToken cancellationToken)
{
if (response.IsSuccessStatusCode)
{
return;
}
var raw = await TryText(response, cancellationToken).ConfigureAwait(false);
// A firewall challenge page is worded as such; anything else is read as the site's answer.
var challenge = SiteClient.IsChallenge(response, raw);
var state = challenge
? new SiteResponse(SiteOutcome.Challenged, response.StatusCode, string.Empty, "The GT site's firewall stopped this register. Ask GT to check the site's Cloudflare rule.")
: new SiteResponse(SiteOutcome.Answered, response.StatusCode, raw, string.Empty);
// An answer that the shared reading classes as a failure is worded by it, and only 5xx is
// retryable there.
if (state.Failure is { } failure)
{
throw new BackupDestinationException(failure.Summary + " (" + failure.Detail + ")")
{
Retryable = (int)response.StatusCode >= 500,
Answered = true,
};
}
// The site's error word is preferred, then the reason phrase, then the status name.
var reason = state.Read<ErrorReply>()?.Error ?? response.ReasonPhrase ?? response.StatusCode.ToString();
var wording = response.StatusCode switch
{
HttpStatusCode.Forbidden when state.Refusal == SiteRefusal.RevokedKey => SiteRefusals.Explain(SiteRefusal.RevokedKey) + " Backups to the GT server stop here.",
HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized => "GT server refused this register (" + reason + "). Is it still activated?",
HttpStatusCode.RequestEntityTooLarge => "GT server refused the backup: " + reason,
HttpStatusCode.InsufficientStorage => "GT server refused the backup: " + reason,
HttpStatusCode.TooManyRequests => ThrottledWords,
_ => $"GT server answered {(int)response.StatusCode}: {reason}",
};
throw new BackupDestinationException(wording)
{
Retryable = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout,
Answered = true,
};
}

/// <summary>Reads the reply body, turning a malformed one into this destination's own wording
/// (rather than a raw JsonException).</summary>
private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
{
// Every read throws the refusal wording first for a non-success answer, so callers only parse
// successful bodies.
await Refused(response, cancellationToken).ConfigureAwait(false);
try
{
var reply = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
// A body that parses to null is also an unreadable answer.
return reply ?? throw new BackupDestinationException("GT server answered with nothing readable.");
}
catch (SiteStalledException ex)
{
// An answer that stopped part way may safely be asked for again.
throw new BackupDestinationException("GT server's answer stopped part way (" + ex.Message + ").", ex) { Retryable = true };
}
catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
{
// Only the exception's type name is shown, not the body.
throw new BackupDestinationException($"GT server answered with nothing readable ({ex.GetType().Name}).", ex);
}
}

private static async Task<string> TryText(HttpResponseMessage response, CancellationToken cancellationToken)
{
try
{
return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
}
catch (HttpRequestException)
{
// An unreadable error body counts as empty text, so refusal wording still follows.
return string.Empty;
}
}

/// <summary>One read of the error body; a malformed body counts as a missing one.</summary>
private static async Task<T?> TryReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
where T : class
{
try
{
// Cancellation is not caught here and passes through to the caller.
return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
}
catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
{
return null;
}
}
}
