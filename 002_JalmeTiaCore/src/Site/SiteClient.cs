using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>One answer from GALBERIX's site - every outcome, including the ones that are not an answer at all.</summary>
public sealed record SiteResponse(
    SiteOutcome Outcome,
    HttpStatusCode? Status,
    string Body,
    string Message,
    int Attempts = 1)
{
    /// <summary>Gave us a reply - any reply, good news or bad.</summary>
    public bool Reached => Outcome is SiteOutcome.Answered;

    /// <summary>Why the host could not be reached, when it could not.</summary>
    public Exception? Error { get; init; }

    /// <summary>Whether this computer had a network at all when the call failed. Say it back to us - it is
    /// the difference between "there is no internet" and "the site is down".</summary>
    public bool NetworkAvailable { get; init; } = true;

    /// <summary>The idempotency key the call carried - meaningful on a ReceivePartReceipts batch, so that
    /// retrying the register can be shown GALBERIX's site saw this exact batch before. Null when the call is not
    /// idempotent or never left this computer. This is what the register records as the delivery's
    /// ReceiveRequestNonce after it commits.</summary>
    public string? Nonce { get; init; }

    /// <summary>
    /// This is re-derived on every access and not cached.
    /// </summary>
    public SiteFailure? Failure => SiteFailure.Of(this);

    /// <summary>
    /// Reached alone is not success: a 4xx or 5xx is still Reached. Only a 2xx status counts as
    /// success.
    /// </summary>
    public bool IsSuccess => Reached && Status is { } code && (int)code is >= 200 and < 300;

    /// <summary>Read GALBERIX's response body as the endpoint's JSON shape.</summary>
    public T? Read<T>() where T : class
    {
        try
        {
            // A body that is not the expected JSON yields null, not an exception. That includes
            // the empty body of a Held, Challenged, TimedOut or Offline response.
            return JsonSerializer.Deserialize<T>(Body, SiteClient.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The {"error": "..."} reason GALBERIX's site sends with most error responses, if that is what it was.</summary>
    public string? SiteError => Read<ErrorBody>()?.Error;

    /// <summary>How GALBERIX's site refused this request, when GALBERIX's site refused it.</summary>
    public SiteRefusal Refusal => Reached ? SiteRefusals.Classify((int?)Status, SiteError) : SiteRefusal.None;

    /// <summary>The revocation list GALBERIX's site attached to a revoked-key refusal; null when it did not.</summary>
    public SiteRevocation? Revocation(DateTimeOffset learnedAt) => SiteRefusals.Revocation(Body, learnedAt);

    /// <summary>The site refused for good: re-sending cannot help (402, 404, an expired subscription in a
    /// 422). Everything else names a retry or a fix and is not this.</summary>
    public bool RefusedForGood => Reached
        ? SiteRefusals.ForGood((int?)Status, Body)
        : false;

    /// <summary>
    /// This is the shape that SiteError's "error" field is read through.
    /// </summary>
    private sealed record ErrorBody(string Error);
}

/// <summary>How many times to attempt an idempotent call, waiting between them.</summary>
public sealed record SiteRetry(int Attempts, TimeSpan FirstWait, Func<TimeSpan, CancellationToken, Task> Delay)
{
    /// <summary>Three attempts, one second then two: long enough for a wifi drop, not long enough to strand a seller.</summary>
    public static SiteRetry Default { get; } = new(3, TimeSpan.FromSeconds(1), Task.Delay);

    /// <summary>Attempt once and let the caller know - for a human at the screen, who would rather choose the wait.</summary>
    public static SiteRetry None { get; } = new(1, TimeSpan.Zero, static (_, _) => Task.CompletedTask);
}

/// <summary>
/// The only place that talks to GALBERIX's site. Every answer comes back as a SiteResponse rather than as an
/// exception - the register has to know the difference between "the site said no" (the price changed),
/// "the site could not be reached" (no internet today) and "the site changed its mind" (client/outdated).
/// </summary>
public sealed class SiteClient : IDisposable
{
    /// <summary>The message over a Cloudflare interstitial - also what to tell GALBERIX so the shop can stop firing blind.</summary>
    public const string ChallengeMessage = "The GALBERIX site's firewall stopped this register. Ask GALBERIX to check the site's Cloudflare rule.";

    /// <summary>GALBERIX's biggest reply is a categories tree; anything bigger than this is not the site.</summary>
    public const int MaxResponseBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads, and enums travel as strings.
    /// SiteResponse.Read shares these options so both directions agree.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly SiteRetry _retry;
    private readonly Func<bool> _networkAvailable;

    public SiteClient(
        SiteOptions options,
        Func<DateTimeOffset> now,
        HttpMessageHandler? handler = null,
        SiteRetry? retry = null,
        ProgramVersion? version = null,
        Func<bool>? networkAvailable = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(now);

        Options = options;
        _now = now;
        _retry = retry ?? SiteRetry.Default;
        // By default this is Windows' own view of the adapters. Tests can pass a fixed answer.
        _networkAvailable = networkAvailable ?? (static () => NetworkInterface.GetIsNetworkAvailable());
        UserAgent = UserAgentFor(version ?? ProgramVersion.Current);

        // Auto-redirect is off, so a 3xx comes back as an Answered response, not a silently
        // followed hop. A handler that is passed in replaces all of these settings.
        handler ??= new SocketsHttpHandler
        {
            ConnectTimeout = options.ConnectTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All
        };

        _http = new HttpClient(handler);

        _http.BaseAddress = options.BaseUrl;
        // HttpClient's own timeout is switched off so that each attempt is bounded only by the
        // linked token in TryOnceAsync. That lets a single call pass a longer timeout than
        // Options.Timeout.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // This is the ceiling for ResponseContentRead buffering. A larger body makes SendAsync
        // throw HttpRequestException, which then reads as Offline.
        _http.MaxResponseContentBufferSize = MaxResponseBytes;
    }

    public SiteOptions Options { get; }

    public string UserAgent { get; }

    /// <summary>
    /// Called when GALBERIX's quarantine told this register its key was revoked - the server's verdict is now
    /// persisted, and the application above refreshes its view of the signing state. A start-up refresh
    /// can also be lost to a display change; the next site response is the safety net.
    /// </summary>
    public Action<SiteRevocation>? Revoked { get; set; }

    /// <summary>A reason NOT to send this request to the site right now, or null to go ahead - what a seller
    /// is told, and why. The application above installs the first one: while quarantine is standing, nothing
    /// leaves this register but the register's own recovery.</summary>
    public Func<string, string?>? Held { get; set; }

    /// <summary>A well-formed User-Agent for this install. Cloudflare's managed rules treat a missing or
    /// library-default User-Agent as a bot; a truthful shop one is not distinguishable from a human's
    /// browser, and names the register if it ever needs to. Only letters, digits and none of GALBERIX's reserved
    /// characters ride along - the site makes no use of anything else, and a User-Agent is the one header
    /// nothing along the path is here to escape. Never null or empty: an install whose version string
    /// contains nothing usable still identifies itself as a register, rather than asking Cloudflare's bot
    /// rules to guess.</summary>
    public static string UserAgentFor(ProgramVersion version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Only ASCII letters, digits, '-' and '.' are kept from the version. For example, "2.4.1
        // beta+7" becomes "2.4.1beta7", and a version with nothing usable becomes "0".
        string number = new([.. version.Number.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')]);
        return "GALBERIX-Mall-Manager/" + (number.Length == 0 ? "0" : number) + " (register)";
    }

    /// <summary>GET a path - never signed, the site does not check anything on a get.</summary>
    public Task<SiteResponse> GetAsync(string pathWithQuery, IRegisterSigner signer, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, pathWithQuery, body: null, signer, idempotent: true, cancellationToken);

    /// <summary>POST JSON, signed as the register whoever signed in. Only idempotent calls are retried.</summary>
    /// <param name="timeout">Only for calls that are worth waiting longer for - uploading a captured movement the site
    /// only has to store, for instance, on a connection that cannot carry a photo in ten seconds. Never the busy sync's:
    /// that thread has a UI thread behind it, and Options.Timeout is there because the screen cannot wait for a reasonable
    /// few seconds, let alone longer.</param>
    public Task<SiteResponse> PostJsonAsync(string path, byte[] json, IRegisterSigner signer, bool idempotent,
        CancellationToken cancellationToken = default, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(signer);
        return SendAsync(HttpMethod.Post, path, json, signer, idempotent, cancellationToken, timeout);
    }

    public static byte[] JsonBytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);

    private async Task<SiteResponse> SendAsync(HttpMethod method, string pathWithQuery, byte[]? body,
        IRegisterSigner signer, bool idempotent, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathWithQuery);
        // A leading '/' makes new Uri(BaseUrl, path) resolve from the host root, not relative to
        // BaseUrl's last segment.
        if (!pathWithQuery.StartsWith('/'))
        {
            throw new ArgumentException("The path starts with /.", nameof(pathWithQuery));
        }

        // Before the network, not at it: while quarantine stands, this SITE gets nothing but the register's
        // own recovery - the request is not sent, and the seller is told why instead of watching a timeout.
        // Box, printer and IoT paths are not this host and are not gated (see MallQuarantineStore).
        if (Held?.Invoke(pathWithQuery) is { } hold)
        {
            return new SiteResponse(SiteOutcome.Held, null, string.Empty, $"Not sent to GALBERIX's site: {hold}.");
        }

        // A non-idempotent POST is sent exactly once whatever the retry policy says, because a
        // resend after a lost reply could apply it twice. Max(1, ...) keeps a policy of zero or
        // fewer attempts from skipping the request and returning null.
        int attempts = idempotent ? Math.Max(1, _retry.Attempts) : 1;
        TimeSpan wait = _retry.FirstWait;
        SiteResponse? result = null;

        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            // Every attempt is a fresh TryOnceAsync, so a retried signed call gets a new nonce, a
            // new timestamp and its own timeout window. Attempts records which attempt produced
            // the result that is returned.
            result = await TryOnceAsync(method, pathWithQuery, body, signer, timeout ?? Options.Timeout, cancellationToken).ConfigureAwait(false) with { Attempts = attempt };
            // A reply that is not worth retrying, or the final attempt, ends the loop. The last
            // result is returned as it is, whether Offline, TimedOut or a 5xx.
            if (!WorthRetrying(result) || attempt == attempts)
            {
                break;
            }
            await _retry.Delay(wait, cancellationToken).ConfigureAwait(false);
            // The wait doubles after each failed attempt: with Default that is 1 s, then 2 s, and
            // no wait after the last attempt.
            wait *= 2;
        }

        return result!;
    }

    // A timeout and a host that cannot be reached are what no internet looks like; a 5xx is the host failing.
    // A 4xx is an answer, not a broken connection - retrying it just asks the same question again and again.
    // The attempts are not Polly or Microsoft.Extensions.Http.Resilience: that is a packet for one loop, and
    // a register this old runs on whatever Windows installs still take signed updates on.
    private static bool WorthRetrying(SiteResponse r) => r.Outcome is SiteOutcome.Offline or SiteOutcome.TimedOut
        || r.Outcome is SiteOutcome.Answered && r.Status is { } code && (int)code >= 500;

    private async Task<SiteResponse> TryOnceAsync(HttpMethod method, string pathWithQuery, byte[]? body,
        IRegisterSigner? signer, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(Options.BaseUrl, pathWithQuery));
        request.Headers.UserAgent.ParseAdd(UserAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        string? nonce = null;
        if (signer is not null)
        {
            nonce = SiteRequest.NewNonce();
            // The signature covers the resolved PathAndQuery, not the raw argument, so it matches
            // what actually goes over the wire. An empty array stands in for a missing body.
            foreach (var (name, value) in SiteRequest.Headers(signer, method.Method, request.RequestUri!.PathAndQuery,
                _now(), body ?? [], nonce))
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }

            // Bodies over 512 KiB also carry their SHA-256 as lowercase hex. This happens only on
            // signed requests.
            if (body is not null && body.Length > 512 * 1024)
            {
                request.Headers.TryAddWithoutValidation("X-Register-Body-Sha256",
                    Convert.ToHexStringLower(SHA256.HashData(body)));
            }
        }

        // The linked source covers both the send and the body read. Its cancellation is told apart
        // from the caller's below by checking the caller's own token.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);

        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);

            // The challenge check runs before the status is trusted, because a challenge page can
            // arrive with 403, 503 or even 200. The HTML body is dropped so nothing tries to parse
            // it as JSON.
            if (IsChallenge(response, text))
            {
                return new SiteResponse(SiteOutcome.Challenged, response.StatusCode, string.Empty, ChallengeMessage);
            }

            var answer = new SiteResponse(SiteOutcome.Answered, response.StatusCode, text,
                response.IsSuccessStatusCode ? "answered" : $"GALBERIX's site said {(int)response.StatusCode}{Reason(text)}")
            { Nonce = nonce };

            // Quarantine revoked this register's key. Give the application the server's proof before its
            // signing view is refreshed, so the next check can detect the state transition.
            if (signer is not null && answer.Refusal is SiteRefusal.RevokedKey)
            {
                Revoked?.Invoke(answer.Revocation(_now()));
            }

            return answer;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new SiteResponse(SiteOutcome.TimedOut, null, string.Empty,
                $"GALBERIX's site did not answer within {timeout.TotalSeconds:0} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return new SiteResponse(SiteOutcome.Offline, null, string.Empty, Offline(ex))
            {
                Error = ex,
                NetworkAvailable = NetworkUp()
            };
        }
    }

    /// <summary>
    /// Cloudflare's JS challenge comes back as an HTML page served with a 403 - on the operator's rule,
    /// which makes this the likely first thing a real end user hits. Telling that apart from a genuine
    /// shop refusal (also a 403) saves a seller from being told their own till is misconfigured. Header
    /// first, content-type second: log-only rules (managed_challenge, cf-mitigated: challenge) still
    /// serve 200 OK with a "Just a moment..." page that needs Turnstile.
    /// </summary>
    public static bool IsChallenge(HttpResponseMessage response, string body)
    {
        ArgumentNullException.ThrowIfNull(response);

        // "cf-mitigated: challenge" fires for every action a managed challenge applies to - but also
        // for "js_challenge" when it isn't. Only the former presents the challenge page (source:
        // Cloudflare docs, fields/response/CFMitigated); require the header to say so rather than
        // trusting its mere presence.
        if (response.Headers.TryGetValues("cf-mitigated", out var mitigations)
            && mitigations.Any(v => v.Trim().Equals("challenge", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Cloudflare's tell - an edge 403/503 says "Just a moment..." and requires JavaScript; GALBERIX's JSON
        // answer, even a 403, never does - it carries no quotation, challenge page or calls for
        // JavaScript at all.
        return response.Content.Headers.ContentType?.MediaType?.Equals("text/html", StringComparison.OrdinalIgnoreCase) == true
            && (body ?? string.Empty).Contains("Just a moment", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only a JSON object with a string "error" adds a reason. Anything else, including an HTML
    /// error page, leaves just the status code.
    /// </summary>
    private static string Reason(string body)
    {
        // The site says why it refused - "Unknown client" for someone else's tablet, "Your project
        // subscription has expired" - and a seller should be told that rather than handed a code.
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind is JsonValueKind.String)
            {
                return ": " + Shorten(error.GetString());
            }
        }
        catch (JsonException)
        {
        }
        return string.Empty;
    }

    private static string Offline(HttpRequestException ex)
    {
        // The whole inner-exception chain is walked because the TLS failure is usually wrapped one
        // or more levels deep.
        for (Exception? inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is AuthenticationException)
            {
                return "The connection to GALBERIX's site was not secure: this computer did not accept the site's certificate. Check the computer's date and time, or ask GALBERIX.";
            }
        }

        // Never the exception's ToString() here: that carries type names, wait times and the target URL,
        // and the URL is the site's one capability - everything after its scheme. This string ends up in
        // the seller's alert box and in Copy report.
        return "GALBERIX's site could not be reached - no internet, or the site is down. " + Shorten(ex.Message);
    }

    private static string Shorten(string? text)
    {
        // Text longer than 200 characters is cut to 200 and followed by "...". Line breaks become
        // spaces so the message stays on one line in the alert.
        string line = text!.ReplaceLineEndings(" ").Trim();
        return line.Length > 200 ? line[..200] + "..." : line;
    }

    /// <summary>
    /// Best effort: says whether Windows believes it has a network at all. False means "you have no
    /// internet today"; true with an unreachable host means "the site is down". Some drivers and virtual
    /// adapters misreport either way.
    /// </summary>
    private bool NetworkUp()
    {
        try
        {
            return _networkAvailable();
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            // A platform that cannot say whether it has a network counts as having one, so the
            // message leans toward "the site is down" and not toward "no internet".
            return true;
        }
    }

    public void Dispose() => _http.Dispose();
}
