using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>
/// The headers that sign a request to GALBERIX's site as this register: its key, its station, the
/// time, a nonce used once, and its signature over the method, the path, those and the SHA-256 of the
/// body.
/// </summary>
public static class SiteRequest
{
    /// <summary>What a request's signature is made for.</summary>
    public const string Purpose = "site-request";

    /// <summary>A nonce for one request: 32 lower-case hex characters.</summary>
    public static string NewNonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>The signing headers for a request carrying <paramref name="body"/>.</summary>
    public static IEnumerable<(string Name, string Value)> Headers(IRegisterSigner signer, string method, string pathAndQuery,
        DateTimeOffset now, byte[] body, string nonce)
    {
        ArgumentNullException.ThrowIfNull(body);
        return HeadersForHash(signer, method, pathAndQuery, now, Convert.ToHexStringLower(SHA256.HashData(body)), nonce);
    }

    /// <summary>The signing headers for a request whose body's SHA-256 (lower-case hex) is already known.</summary>
    public static IEnumerable<(string Name, string Value)> HeadersForHash(IRegisterSigner signer, string method, string pathAndQuery,
        DateTimeOffset now, string bodySha256, string? nonce = null)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(pathAndQuery);
        ArgumentException.ThrowIfNullOrWhiteSpace(bodySha256);
        nonce ??= NewNonce();
        var identity = signer.Identity;
        var time = LicenceFormat.Time(now);
        var signed = string.Join('\n', method.ToUpperInvariant(), pathAndQuery, time, nonce, bodySha256);
        return
        [
            ("X-Register-Key", identity.PublicKey),
            ("X-Register-Station", identity.Station.ToString(CultureInfo.InvariantCulture)),
            ("X-Register-Time", time),
            ("X-Register-Nonce", nonce),
            ("X-Register-Signature", signer.Sign(Purpose, Encoding.UTF8.GetBytes(signed))),
        ];
    }
}
