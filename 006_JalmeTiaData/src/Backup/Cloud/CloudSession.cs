using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Security;
using JalmeTia.Data.Site;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>
/// Everything the drives share: signing in, keeping the sign-in alive without
/// asking again, and telling the shop in plain words why a transfer did not go.
/// </summary>
public sealed class CloudSession
{
    /// <summary>
    /// Shares one HTTP client and clock with every session; the flow itself is the sign-in desk for
    /// one drive.
    /// </summary>
    private readonly OAuthDeviceFlow _flow;
    private readonly ISecretProtector _secrets;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _renewed;
    /// <summary>
    /// Lets only one caller refresh at a time, so two requests that find the token stale do not
    /// both spend the refresh token.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// This sealed refresh token is replaced whenever the drive hands out a new one; null means the
    /// drive was never connected.
    /// </summary>
    private string? _sealed;
    private CloudTokens? _current;

    public CloudSession(OAuthDeviceFlow flow, string sealedRefreshToken, ISecretProtector secrets, Func<DateTimeOffset> now, Action<string>? renewed = null, CloudTokens? current = null)
    {
        _flow = flow;
        _secrets = secrets;
        _now = now;
        _renewed = renewed;
        _sealed = sealedRefreshToken;
        _current = current;
    }

    public string DriveName => _flow.App.DriveName;

    /// <summary>
    /// A valid access token – minted once and then kept until two minutes before
    /// it lapses.
    /// </summary>
    public async Task<string> AccessTokenAsync(CancellationToken cancellationToken, bool renew = false)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The two-minute margin keeps a token from lapsing mid-request; renew skips the cache
            // after a 401 even when the clock says the token is still good.
            if (!renew
                && _current is { } kept
                && kept.ExpiresAt - _now() > TimeSpan.FromMinutes(2))
            {
                return kept.AccessToken;
            }

            if (_sealed is null)
            {
                throw new BackupDestinationException(
                    $"{DriveName} is not connected: connect it in Settings > Backup with the shop's own account.");
            }

            // A null from Unprotect means this machine cannot open the seal, so the shop must
            // reconnect rather than retry.
            var refresh = _secrets.Unprotect(_sealed)
                ?? throw new BackupDestinationException(
                    $"This register cannot open the sign-in to {DriveName} (it was sealed under a company data key this register does not hold): connect it again in Settings > Backup.");

            CloudTokens tokens;
            try
            {
                tokens = await _flow.RefreshAsync(refresh, cancellationToken).ConfigureAwait(false);
            }
            catch (CloudSignInException e)
            {
                // A sign-in failure is retryable only when it came from the network and the server
                // was never reached; a refusal from the desk with no inner HttpRequestException
                // is final.
                var unreachable = e.InnerException is HttpRequestException r && GtServerBackupDestination.NeverReached(r);
                throw new BackupDestinationException(e.Message, e) { Unreachable = unreachable, Retryable = unreachable };
            }

            // The drive may have turned its refresh token over.
            var turned = tokens.RefreshToken;
            // An empty or unchanged token means the old one stays valid, so nothing is resealed or
            // reported.
            if (turned is { Length: > 0 } && turned != refresh)
            {
                _sealed = _secrets.Protect(turned);
                // The caller must persist this new seal, or the next start up would present a
                // token the drive may already have retired.
                _renewed?.Invoke(_sealed);
            }

            _current = tokens;
            return tokens.AccessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One request, properly authenticated. If a drive answers 401 the sign-in is
    /// remade once and the request goes again; the caller gets back either a usable
    /// answer or one fatal error, never a mixture.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient http, Func<HttpRequestMessage> build, CancellationToken cancellationToken, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(build);

        // The loop runs at most twice: the second pass forces a fresh token, and any answer on it,
        // 401 included, goes back to the caller.
        for (var attempt = 0; ; attempt++)
        {
            // The build delegate is called again on every pass because a sent HttpRequestMessage
            // cannot be sent twice.
            using var request = build();
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                await AccessTokenAsync(cancellationToken, attempt > 0).ConfigureAwait(false));

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw Failed(DriveName, e);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The refused response is disposed before retrying so its connection is returned
                // to the pool.
                response.Dispose();
                continue;
            }

            return response;
        }
    }

    /// <summary>
    /// Said in plain words whether the drive was reached at all. "Cannot be reached"
    /// is an Internet problem and temporary by nature, so: retryable; anything else
    /// means the transfer began and broke, which is permanent until somebody looks
    /// at it.
    /// </summary>
    public static BackupDestinationException Failed(string driveName, HttpRequestException e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // This decides between a temporary Internet problem and a transfer that started and broke.
        var unreachable = GtServerBackupDestination.NeverReached(e);
        return unreachable
            ? new BackupDestinationException($"{driveName} could not be reached ({e.Message}).", e) { Unreachable = true, Retryable = true }
            : new BackupDestinationException($"The transfer to {driveName} broke off ({e.Message}).", e) { Unreachable = false, Retryable = false };
    }

    /// <summary>
    /// Turns an answering-but-refusing drive into words the shop can act on: quota
    /// is named as quota (and the answer is not "try again"), a refusal is named as
    /// to reconnect, everything else repeats the drive's status code.
    /// </summary>
    public static async Task EnsureAsync(HttpResponseMessage response, string driveName, string what, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string body;
        try
        {
            // The body is read only to look for quota markers; when it cannot be read, the status
            // code alone decides.
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            body = string.Empty;
        }

        // The two names are matched as plain text in the body, and a 507 from the drive counts as
        // quota as well.
        var quota = body.Contains("storageQuotaExceeded", StringComparison.Ordinal)
            || body.Contains("quotaLimitReached", StringComparison.Ordinal)
            || response.StatusCode == HttpStatusCode.InsufficientStorage;

        var (summary, hint) = quota
            ? ($"{driveName} is full", "free some space there, or keep fewer backups")
            : response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? ($"{driveName} refused {what} ({(int)response.StatusCode})", "connect it again in Settings > Backup")
                : ($"{driveName} answered {(int)response.StatusCode} to {what}", null);

        throw new BackupDestinationException($"{summary}{(hint is null ? "" : ": " + hint)}.")
        {
            Retryable = !quota && (int)response.StatusCode is >= 500 or 429 or 408,
        };
    }
}
