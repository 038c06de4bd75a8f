/*
 * HTTP calls to the site relative to BaseAddress. SendAsync carries a body with its SHA-256 and
 * optional extra headers; GetPublicAsync only fetches a path.
 */
namespace JalmeTia.Data.Site;

public interface ISignedSiteHttp
{
    Uri BaseAddress { get; }

    /// <summary>
    /// maxResponseBytes defaults to 2L * 1024 * 1024 = 2,097,152 bytes, the same as GetPublicAsync.
    /// </summary>
    Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string pathWithQuery, HttpContent body, string bodySha256,
        IReadOnlyDictionary<string, string>? extraHeaders = null,
        CancellationToken cancellationToken = default,
        long maxResponseBytes = 2L * 1024 * 1024);

    Task<HttpResponseMessage> GetPublicAsync(
        string pathWithQuery,
        CancellationToken cancellationToken = default,
        long maxResponseBytes = 2L * 1024 * 1024);
}
