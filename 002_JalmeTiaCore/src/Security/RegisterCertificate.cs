using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JalmeTia.Core.Security;

/// The machine certificate: the key and the station named in it, with a lifetime, signed by
/// the certificate itself.
public static class RegisterCertificate
{
  /// <summary>
  /// Ten years, from the day before issuing.
  /// </summary>
  public static readonly TimeSpan Lifetime = TimeSpan.FromDays(3650);

  public static X509Certificate2 For(ECDsa key, int station, DateTimeOffset now,
    bool keyStaysInItsStore = false)
  {
    ArgumentNullException.ThrowIfNull(key);

    // The key's algorithm decides the signature; SHA-256 is the hash for the self-signature.
    var request = new CertificateRequest($"CN=Register {station}, O=GarreFen", key,
      HashAlgorithmName.SHA256);
    // Marked critical: the key is only for signatures.
    request.CertificateExtensions.Add(new X509KeyUsageExtension(
      X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
    {
      new("1.3.6.1.5.5.7.3.1"), // server auth
      new("1.3.6.1.5.5.7.3.2")  // client auth
    }, false));

    // A key the store will not let out cannot be put in the PKCS#12 a .NET certificate normally
    // travels as: exporting its private scalar is exactly what the store exists to refuse. The
    // certificate is returned as made, bound to the key in its store.
    if (keyStaysInItsStore)
    {
      // Valid from a day back so a clock running slightly behind a peer's still accepts it at
      // once.
      return request.CreateSelfSigned(now.AddDays(-1), now + Lifetime);
    }

    using var issued = request.CreateSelfSigned(now.AddDays(-1), now + Lifetime);

    // On Windows the key goes to the user's key set; elsewhere it stays in memory.
    var pfx = issued.Export(X509ContentType.Pfx);
    // Reloading the exported PKCS#12 gives a certificate whose private key the platform's TLS can
    // use.
    return OperatingSystem.IsWindows()
      ? X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet)
      : X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.EphemeralKeySet);
  }

  /// The public key a machine certificate carries, as the registration form names it — null
  /// when the certificate holds no good P-256 key.
  public static string PublicKeyOf(X509Certificate certificate)
  {
    ArgumentNullException.ThrowIfNull(certificate);

    // A plain X509Certificate is copied into an owned X509Certificate2 that must be disposed here;
    // one passed in as X509Certificate2 is the caller's and is left alone.
    var owned = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(
      certificate.GetRawCertData());
    try
    {
      using var key = owned.GetECDsaPublicKey();
      // Only 256-bit keys go on; a different curve or an RSA key gives null.
      if (key == null || key.KeySize != 256) return null;

      // Through the same test a register's signing key takes when its entries are read.
      var identity = RegisterIdentity.From(1, key);
      return identity.Problem() == null ? identity.PublicKey : null;
    }
    finally
    {
      if (!ReferenceEquals(certificate, owned)) owned.Dispose();
    }
  }
}
