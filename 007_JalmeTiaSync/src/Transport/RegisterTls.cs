using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using JalmeTia.Core.Security;

namespace JalmeTia.Sync.Transport;

/// <summary>
/// Mutual TLS between two registers: each shows the certificate of its register key and is judged by
/// the key it proves it holds, not by any authority - the certificates sign themselves.
/// </summary>
public static class RegisterTls
{
    /// <summary>The name a dialling register asks for; the certificate is judged by its key, never by its name.</summary>
    private const string TargetHost = "register";

    /// <summary>Secures an accepted connection with <paramref name="certificate"/>, asking the dialler for its own.</summary>
    /// <returns>The secured stream and what <paramref name="trust"/> said of the dialler's key.</returns>
    public static async Task<(SslStream Stream, PeerVerdict Peer)> AuthenticateAsServerAsync(Stream stream,
        X509Certificate2 certificate, TrustPolicy trust, CancellationToken ct,
        SslProtocols protocols = SslProtocols.Tls12 | SslProtocols.Tls13)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var judged = new Judged(trust);
        var ssl = new SslStream(stream, false, judged.Check);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = protocols,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, ct).ConfigureAwait(false);
            return (ssl, judged.Verdict ?? throw new AuthenticationException("The other register showed no certificate."));
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Secures a dialled connection with <paramref name="certificate"/>, judging the server's.</summary>
    /// <returns>The secured stream and what <paramref name="trust"/> said of the server's key.</returns>
    public static async Task<(SslStream Stream, PeerVerdict Peer)> AuthenticateAsClientAsync(Stream stream,
        X509Certificate2 certificate, TrustPolicy trust, CancellationToken ct,
        SslProtocols protocols = SslProtocols.Tls12 | SslProtocols.Tls13)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var judged = new Judged(trust);
        var ssl = new SslStream(stream, false, judged.Check);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = TargetHost,
                ClientCertificates = [certificate],
                // The register's own certificate is shown whatever the server asks for.
                LocalCertificateSelectionCallback = (_, _, _, _, _) => certificate,
                EnabledSslProtocols = protocols,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, ct).ConfigureAwait(false);
            return (ssl, judged.Verdict ?? throw new AuthenticationException("The other register showed no certificate."));
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>The certificate check of one handshake, and what it said.</summary>
    private sealed class Judged(TrustPolicy trust)
    {
        public PeerVerdict? Verdict { get; private set; }

        /// <summary>
        /// A certificate passes when it carries a register key and the policy does not refuse that key
        /// outright; the chain and the name are not asked about, as every register signs its own.
        /// </summary>
        public bool Check(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            if (certificate is null || RegisterCertificate.PublicKeyOf(certificate) is not { } key) return false;
            Verdict = trust(key);
            return Verdict.Standing != PeerStanding.Refused || Verdict.Tell;
        }
    }
}
