namespace JalmeTia.Core.VendorPortal;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A sealed W-9 as it travels: the envelope version, the kid of the key it was
/// sealed to, the ephemeral point, the nonce and the ciphertext with its tag,
/// all Base64 except the version and the kid.
/// </summary>
public sealed record W9Envelope(int V, string Kid, string Epk, string Iv, string Ct);

/// <summary>
/// A vendor's W-9, sealed to the desk's public key before it crosses the wire.
/// This crypto is the portal's own; the legal-hold envelope is a
/// different shape keyed to a different recipient, not a variant of it.
///
/// Version 1: ECDH over P-256, HKDF-SHA256, AES-GCM-256. The private key never
/// leaves the desk and the portal holds no secret that can read a submission.
/// </summary>
public static class W9Crypto
{
    /// <summary>
    /// Open refuses any envelope whose V differs, so bumping this cuts off every earlier
    /// submission.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// The bound covers the 16-byte tag, so the largest readable W-9 is 8176 bytes.
    /// </summary>
    public const int MaxCiphertext = 8192;

    /// <summary>The key a submission names: the first 32 hex characters of the
    /// SHA-256 of the SPKI.</summary>
    public static string KeyId(ReadOnlySpan<byte> spki) =>
        Convert.ToHexStringLower(SHA256.HashData(spki))[..32];

    // The HKDF info string is the curve point and the key it was aimed at, so a
    // ciphertext lifted out of one submission and pasted into another derives
    // the wrong key.
    private static byte[] Info(byte[] epk, byte[] spki) =>
        [.. ProtocolLabels.VendorW9Envelope, .. epk, .. spki];

    // The kid stays open even though it is inside the AAD: the desk needs it to
    // look the right private key up. It is a selector, not a commitment — get it
    // wrong and the one thing that could check it is the GCM tag.
    private static byte[] Aad(string kid, Guid vendorId) =>
        [.. ProtocolLabels.VendorW9Envelope, .. Encoding.UTF8.GetBytes($"|{kid}|{vendorId:D}")];

    /// <summary>
    /// Decrypts a W-9 at the desk. Null when the envelope is not ours or does
    /// not open, so the caller cannot tell a ciphertext swapped between
    /// submissions from a ciphertext the desk cannot read.
    /// </summary>
    public static byte[]? Open(W9Envelope envelope, ECDiffieHellman key, Guid vendorId)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(key);
        try
        {
            // The desk's own SPKI feeds both the kid check and the HKDF info, so both sides hash
            // the same bytes.
            var ours = key.ExportSubjectPublicKeyInfo();
            if (envelope.V != Version
                || !string.Equals(envelope.Kid, KeyId(ours), StringComparison.Ordinal))
                return null;

            var epk = Convert.FromBase64String(envelope.Epk);
            var iv  = Convert.FromBase64String(envelope.Iv);
            var ct  = Convert.FromBase64String(envelope.Ct);

            // 65-byte uncompressed point, 12-byte nonce, and at least one plaintext byte plus the
            // 16-byte tag.
            if (epk is not [4, .. { Length: 64 }]
                || iv.Length != 12
                || ct.Length is < 17 or > MaxCiphertext)
                return null;

            // Only an UNCOMPRESSED point is accepted — 0x04 ‖ X(32) ‖ Y(32),
            // 65 bytes. The coordinates are lifted out, not the whole point: a
            // compressed point arrives as 33 bytes and ECParameters would not say
            // so. The 32-byte width is fixed for P-256, so the fixed offsets leave
            // nothing to misalign.
            ECParameters pub = new() { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = epk[1..33], Y = epk[33..] } };
            // Creating the peer from parameters validates that the point lies on P-256; a point
            // off the curve throws and ends as null.
            using var peer = ECDiffieHellman.Create(pub);

            var shared = key.DeriveRawSecretAgreement(peer.PublicKey);
            // The salt is empty; binding comes from the info string, which ties the key to this
            // point and this recipient.
            var derived = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, [], Info(epk, ours));
            // The raw agreement is wiped once the key is derived; plaintext and the returned
            // buffer are not.
            CryptographicOperations.ZeroMemory(shared);

            // An empty or failed decrypt never returns this buffer, since a bad tag throws before
            // the return.
            var plain = new byte[ct.Length - 16];
            using (var gcm = new AesGcm(derived, 16))
                gcm.Decrypt(iv, ct.AsSpan(0, ct.Length - 16), ct.AsSpan(ct.Length - 16), plain, Aad(envelope.Kid, vendorId));
            CryptographicOperations.ZeroMemory(derived);
            return plain;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // An envelope that will not open is "we cannot read it," never the
            // exception's text — and there is deliberately one answer for every
            // refusal. A wrong-key open and a foreign curve point are the same.
            return null;
        }
    }

    /// <summary>
    /// Seals a W-9 to a desk public key. The inverse of
    /// <see cref="Open"/>: the vendor side of the portal round-trip, since no
    /// other process holds the private key. The shared secret, the derived key,
    /// and the ephemeral point are fresh per call — nothing here is reusable.
    /// </summary>
    public static W9Envelope Seal(ReadOnlySpan<byte> spki, Guid vendorId, byte[] plaintext)
    {
        // Any key type the SPKI names is imported here; a non-P-256 key makes the agreement below
        // throw.
        using var theirs = ECDiffieHellman.Create();
        theirs.ImportSubjectPublicKeyInfo(spki, out _);

        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Exporting without the private part yields only the public point, the part that travels.
        var p = ephemeral.ExportParameters(false).Q;
        var epk = new byte[] { 4 } // uncompressed point
            .Concat(p.X ?? []).Concat(p.Y ?? []).ToArray();

        // The kid is hashed from the exact SPKI bytes given, so a re-encoded but equal key yields
        // another kid and Open refuses it.
        var kid = KeyId(spki);
        var shared = ephemeral.DeriveRawSecretAgreement(theirs.PublicKey);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, [], Info(epk, spki.ToArray()));
        // A fresh random 12-byte nonce per call; with a fresh ephemeral key each seal also gets a
        // fresh AES key.
        var iv = RandomNumberGenerator.GetBytes(12);
        // Ciphertext and tag share one buffer, tag last, the layout Open splits at Length minus
        // 16.
        var ct = new byte[plaintext.Length + 16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(iv, plaintext, ct.AsSpan(0, plaintext.Length), ct.AsSpan(plaintext.Length), Aad(kid, vendorId));

        return new(V: Version, Kid: kid, Epk: Convert.ToBase64String(epk),
            Iv: Convert.ToBase64String(iv), Ct: Convert.ToBase64String(ct));
    }
}

/// <summary>
/// The desk's W-9 key as the portal learns it: the kid the wire names and the
/// SPKI a vendor's browser can verify it against.
/// </summary>
public sealed record PortalW9Key(string Kid, string Spki);

/// <summary>
/// A W-9 exactly as it crosses the wire: opaque and already sealed.
/// </summary>
public sealed record PortalW9Submission(string Id, Guid VendorId, string Kid, DateTimeOffset CreatedAt, W9Envelope Envelope);

/// <summary>
/// What a vendor sees: the desk's key to seal to, the submissions on file, and
/// those still awaiting the desk's confirmation.
/// </summary>
public sealed record PortalW9State(
    PortalW9Key? Key,
    IReadOnlyList<PortalW9Submission> Submissions,
    IReadOnlyList<string> Awaiting)
{
    /// <summary>The other keys the vendor holds.</summary>
    public IReadOnlyList<PortalW9OtherKey>? OtherKeys { get; init; }
}
