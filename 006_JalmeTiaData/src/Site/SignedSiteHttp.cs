using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>Reads and writes the register site, signing every call with the register's
/// key. A refusal that revokes the key is reported through <see cref="Revoked"/>.</summary>
public sealed class SignedSiteHttp : ISignedSiteHttp, IDisposable
{
    /// <summary>The largest reply a site call reads unless the caller gives its own cap.</summary>
    public const long MaxResponseBytes = 2 * 1024 * 1024;

    public static readonly Uri DefaultBaseAddress = new("https://reg.register-site.example/");

    /// <summary>How long the site gets to accept the connection.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long any moving part of one call gets with nothing moving in either
    /// direction: the connection, each chunk of the request going out, each chunk of the
    /// reply coming back.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The user agent for this program version.</summary>
    public static string UserAgent => SiteClient.UserAgentFor(ProgramVersion.Current);

    /// <summary>
    /// The lower-case hex SHA-256 of zero bytes, for callers whose request has no body.
    /// </summary>
    public static string EmptyBodyHash { get; } = Convert.ToHexStringLower(SHA256.HashData(ReadOnlySpan<byte>.Empty));

    /// <summary>
    /// Every call in this instance goes through this one client, so its base address and default
    /// headers hold for all of them.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IRegisterSigner _signer;
    private readonly Func<DateTimeOffset> _now;
    private readonly bool _ownsClient;
    private readonly TimeSpan _stall;

    public SignedSiteHttp(IRegisterSigner signer, Func<DateTimeOffset> now, Uri? baseAddress = null, HttpMessageHandler? handler = null, TimeSpan? stallTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(now);
        _signer = signer;
        _now = now;
        _stall = stallTimeout ?? StallTimeout;
        // A handler that was handed here keeps the settings and the lifetime its owner
        // gave it.
        _ownsClient = handler is null;
        // When no handler is given, redirects are not followed, so each signed request reaches
        // only the address it was signed for.
        _http = handler is null
            ? new HttpClient(new SocketsHttpHandler { ConnectTimeout = ConnectTimeout, AllowAutoRedirect = false })
            : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = baseAddress ?? DefaultBaseAddress;
        // An outer limit; every call also carries its own stall watch (Watched).
        _http.Timeout = TimeSpan.FromMinutes(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        _http.DefaultRequestHeaders.Accept.Add(new("application/json"));
    }

    public Uri BaseAddress => _http.BaseAddress!;

    /// <summary>Set by the app: called when a signed call comes back with a
    /// <see cref="SiteRefusal.RevokedKey"/> answer.</summary>
    public Action<SiteRevocation>? Revoked { get; set; }

    /// <summary>Set by the app: why calls to a path are on hold, or null when they may go.</summary>
    public Func<string, string>? Held { get; set; }

    /// <summary>Sends a signed request whose body hash is already known, reading no more of
    /// the reply than <paramref name="maxResponseBytes"/>.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string pathWithQuery, HttpContent? body,
        string bodySha256, IReadOnlyDictionary<string, string>? extraHeaders = null,
        CancellationToken cancellationToken = default, long maxResponseBytes = MaxResponseBytes)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(pathWithQuery);
        var held = Held?.Invoke(pathWithQuery);
        if (held != null)
            throw new SiteCallHeldException("Not sent to Contoso's site: " + held + ".");
        // The leading slash is trimmed so the path resolves under the base address, path included,
        // and does not replace it.
        var request = new HttpRequestMessage(method, pathWithQuery.TrimStart('/'));
        try
        {
            request.Content = body;
            foreach (var (name, value) in SiteRequest.HeadersForHash(_signer, method.Method, pathWithQuery,
                         _now(), bodySha256))
                request.Headers.TryAddWithoutValidation(name, value);
            // Extra headers are added after the signing headers, and TryAddWithoutValidation adds
            // them as given.
            foreach (var (name, value) in extraHeaders ?? new Dictionary<string, string>())
                request.Headers.TryAddWithoutValidation(name, value);
            // The reply is capped before anything reads it, including the 401/403 check below.
            var response = Capped(await Watched(request, cancellationToken).ConfigureAwait(false), maxResponseBytes, _stall);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Buffered so it outlives the request: the body tells whether the key
                // was revoked.
                await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
                // SiteClient.IsChallenge looks at the body as well as the response.
                var body401 = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // A firewall challenge counts as not reaching the site, so it never comes to the
                // revocation check.
                var verdict = SiteClient.IsChallenge(response, body401)
                    ? new SiteResponse(SiteOutcome.Challenged, response.StatusCode, string.Empty,
                        "The Contoso site's firewall stopped this register. Ask Contoso to check the site's Cloudflare rule.")
                    : new SiteResponse(SiteOutcome.Answered, response.StatusCode, body401, string.Empty);
                // Revoked is raised only for a revocation refusal; the response still goes back to
                // the caller unchanged.
                if (verdict.Refusal == SiteRefusal.RevokedKey)
                    Revoked?.Invoke(verdict.Revocation(_now()));
            }
            return response;
        }
        finally
        {
            // Disposing the request is done on every path. The returned response is not disposed
            // here, so it stays the caller's to dispose.
            request.Dispose();
        }
    }

    /// <summary>An endpoint that takes no signature (the register key).</summary>
    public async Task<HttpResponseMessage> GetPublicAsync(string pathWithQuery,
        CancellationToken cancellationToken = default, long maxResponseBytes = MaxResponseBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathWithQuery);
        var request = new HttpRequestMessage(HttpMethod.Get, pathWithQuery.TrimStart('/'));
        try
        {
            // The same stall watch and reply cap apply as for signed calls; only the signing and
            // the hold check are left out.
            return Capped(await Watched(request, cancellationToken).ConfigureAwait(false), maxResponseBytes, _stall);
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>Sends with a stall watch: the timer resets on every chunk the request's own
    /// content writes, and cancels the send only when a full stall period passes with none.
    /// A stall ends the call as a timeout, a cancellation by the caller stays one.</summary>
    private async Task<HttpResponseMessage> Watched(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The first stall period starts now, so it also covers connecting and any wait before the
        // first chunk goes out.
        stalled.CancelAfter(_stall);
        if (request.Content is { } inner)
        {
            // The request body is wrapped so each chunk written pushes the deadline back by a full
            // stall period.
            request.Content = new WatchedContent(inner, () =>
            {
                try { stalled.CancelAfter(_stall); }
                catch (ObjectDisposedException) { } // the reply arrived first and closed the watch
            });
        }
        try
        {
            // The send returns at the headers, so this watch covers only the sending.
            // CappedContent keeps its own stall limit for the body.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stalled.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (stalled.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The timeout is raised only when this watch fired and the caller's token did not. A
            // cancel by the caller passes through unchanged.
            var why = Stalled(_stall);
            throw new TaskCanceledException(why, new TimeoutException(why, e));
        }
    }

    /// <summary>
    /// Invariant culture, so the seconds always use a dot, e.g. 90 s is "90" and 1.5 s is "1.5".
    /// </summary>
    internal static string Stalled(TimeSpan stall)
        => string.Create(CultureInfo.InvariantCulture, $"Nothing came from Contoso's site for {stall.TotalSeconds:0.#} seconds");

    /// <summary>Refuses a reply whose Content-Length is over the cap before a byte is read,
    /// and wraps the rest so that reading stops at the cap (CappedContent).</summary>
    private static HttpResponseMessage Capped(HttpResponseMessage response, long max, TimeSpan stall)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(max);
        // A stated Content-Length over the cap throws at once and the response is disposed. A
        // reply with no length goes on to CappedContent.
        if (response.Content.Headers.ContentLength is { } claimed && claimed > max)
        {
            response.Dispose();
            throw new SiteAnswerTooLargeException(
                string.Create(CultureInfo.InvariantCulture, $"Contoso's site sent {claimed} bytes, more than the {max} this call takes"));
        }
        // The original content's headers are copied onto the wrapper, so Content-Type and similar
        // headers are still readable.
        response.Content = new CappedContent(response.Content, max, stall);
        return response;
    }

    /// <summary>Owns the client only when SignedSiteHttp built it; a handler handed in
    /// keeps the lifetime its owner gave it.</summary>
    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}

/// <summary>A reply larger than the call takes.</summary>
public sealed class SiteAnswerTooLargeException(string message) : HttpRequestException(message);

/// <summary>A send that stopped moving for a full stall period.</summary>
public sealed class SiteStalledException(string message, Exception inner) : HttpRequestException(message, inner);

/// <summary>Bounds what is read off a reply: the inner content is read through a
/// CappedStream that holds the cap and the stall period.</summary>
internal sealed class CappedContent : HttpContent
{
    private readonly HttpContent _inner;
    private readonly long _max;
    private readonly TimeSpan _stall;

    public CappedContent(HttpContent inner, long max, TimeSpan stall)
    {
        _inner = inner;
        _max = max;
        _stall = stall;
        foreach (var (name, values) in inner.Headers)
            Headers.TryAddWithoutValidation(name, values);
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        await using var source = await CreateContentReadStreamAsync(cancellationToken).ConfigureAwait(false);
        await source.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    protected override async Task<Stream> CreateContentReadStreamAsync()
        => await CreateContentReadStreamAsync(CancellationToken.None).ConfigureAwait(false);

    protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
        => new CappedStream(await _inner.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), _max, _stall);

    /// <summary>
    /// No length is given, since the wrapper may stop before the stated length.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = 0;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        // The wrapper owns the inner content, so disposing the response also releases the
        // underlying stream.
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
