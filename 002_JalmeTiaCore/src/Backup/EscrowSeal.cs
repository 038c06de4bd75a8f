using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Backup;

/// <summary>
/// The store's data key, escrowed with P-256 ECIES. The escrow holder's
/// public key is all that sealing needs; [Open] is its counterpart for the
/// holder of the private key.
///
/// Pure agreement-and-record handling: nothing here touches a file.
///
/// <h3>The construction</h3>
/// A fresh P-256 key pair per seal. HKDF-SHA256 over the raw agreement
/// secret, salted with the sealing public key and with the fixed info label,
/// gives the wrapping key (AES-256-GCM). The sealing public key (91 bytes of
/// DER), twelve random nonce bytes, the thirty-two ciphertext bytes, and the
/// sixteen tag bytes together are the sealed text after its tag: base64. The
/// key's id is authenticated as associated data and never travels with it:
/// the sealing end takes it from the data key, the opening end checks what it
/// recovers against the id it is given.
/// </summary>
public static class EscrowSeal
{
    /// <summary>
    /// The tag is also part of the AES-GCM associated data together with the key id. Changing it
    /// makes every existing sealed copy unopenable.
    /// </summary>
    public const string Tag = "esc:v1:";

    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int KeyBytes = 32;
    /// <summary>
    /// 91 bytes is the DER SubjectPublicKeyInfo length of an uncompressed P-256 public key. Open
    /// depends on this fixed size to split the record.
    /// </summary>
    private const int SpkiBytes = 91;

    public static ReadOnlySpan<byte> Info => ProtocolLabels.Escrow;

    /// <summary>Seals [dataKey] to [escrowPublicKey] - "p256:v1:" and the
    /// base64 of the public half of the escrow P-256 key pair. Each seal is
    /// its own agreement.</summary>
    public static string Seal(string escrowPublicKey, ReadOnlySpan<byte> dataKey)
    {
        // Open expects exactly 32 key bytes, so a key of any other length could never be
        // recovered.
        if (dataKey.Length != KeyBytes)
            throw new ArgumentException($"A company data key is {KeyBytes} bytes.", nameof(dataKey));

        using var customer = ImportPublic(escrowPublicKey);
        // A fresh ephemeral pair for every seal means no two seals share a wrapping key. That is
        // why a random nonce under each key is enough.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = ephemeral.ExportSubjectPublicKeyInfo();
        // The ephemeral public key salts the HKDF. The opening side salts with the same 91 bytes,
        // taken from the front of the record.
        var key = DeriveKey(ephemeral, customer.PublicKey, publicKey);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            // The record is 91 + 12 + 32 + 16 = 151 bytes, which base64 encodes to 204 characters
            // after the tag.
            var sealed_ = new byte[publicKey.Length + NonceBytes + dataKey.Length + TagBytes];
            publicKey.CopyTo(sealed_, 0);
            nonce.CopyTo(sealed_, publicKey.Length);

            using var gcm = new AesGcm(key, TagBytes);
            gcm.Encrypt(nonce, dataKey,
                sealed_.AsSpan(publicKey.Length + NonceBytes, dataKey.Length),
                sealed_.AsSpan(publicKey.Length + NonceBytes + dataKey.Length), Associated(dataKey));
            return Tag + Convert.ToBase64String(sealed_);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>The data key a sealed copy opens to under [escrowPrivateKey],
    /// or null when it is not a sealed copy, or does not open under this key
    /// for the data key id [keyId].</summary>
    public static byte[]? Open(ECDiffieHellman escrowPrivateKey, string sealedCopy, string keyId)
    {
        ArgumentNullException.ThrowIfNull(escrowPrivateKey);
        if (string.IsNullOrEmpty(sealedCopy) || !sealedCopy.StartsWith(Tag, StringComparison.Ordinal))
            return null;

        byte[] sealed_;
        try { sealed_ = Convert.FromBase64String(sealedCopy[Tag.Length..]); }
        catch (FormatException) { return null; }

        // Any length other than 151 bytes is not a sealed copy. The fixed offsets below rely on
        // this.
        if (sealed_.Length != SpkiBytes + NonceBytes + KeyBytes + TagBytes)
            return null;

        // The prefix: the sealing side's one-off public key, as DER
        // SubjectPublicKeyInfo.
        var manifestSealer = sealed_[..SpkiBytes];
        // Importing the SPKI proves the prefix is a valid public key before it is used in the
        // agreement.
        using var sealer = ECDiffieHellman.Create();
        try { sealer.ImportSubjectPublicKeyInfo(manifestSealer, out _); }
        catch (CryptographicException) { return null; }

        var key = DeriveKey(escrowPrivateKey, sealer.PublicKey, manifestSealer);
        var dataKey = new byte[KeyBytes];
        try
        {
            using var gcm = new AesGcm(key, TagBytes);
            gcm.Decrypt(
                sealed_.AsSpan(SpkiBytes, NonceBytes), sealed_.AsSpan(SpkiBytes + NonceBytes, KeyBytes),
                sealed_.AsSpan(SpkiBytes + NonceBytes + KeyBytes), dataKey, Encoding.ASCII.GetBytes(Tag + keyId));
            return dataKey;
        }
        catch (CryptographicException)
        {
            // Not this recipient's escrow, or a sealed copy that has been
            // mangled since.
            CryptographicOperations.ZeroMemory(dataKey);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] Associated(ReadOnlySpan<byte> dataKey) =>
        Encoding.ASCII.GetBytes(Tag + BackupKeys.KeyId(dataKey));

    /// <summary>The AES-GCM key from the agreement: HKDF-SHA256 for exactly
    /// 32 bytes, never the raw agreement. [own] is whichever side this
    /// machine is; the result is the same either way.</summary>
    private static byte[] DeriveKey(ECDiffieHellman own, ECDiffieHellmanPublicKey other, byte[] salt)
    {
        var secret = own.DeriveRawSecretAgreement(other);
        try
        {
            var key = new byte[KeyBytes];
            // Info is the escrow protocol label, so keys derived for other purposes from the same
            // agreement cannot collide with this one.
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, key, salt, Info);
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private static ECDiffieHellman ImportPublic(string tagged)
    {
        if (string.IsNullOrEmpty(tagged) || !tagged.StartsWith("p256:v1:", StringComparison.Ordinal))
            throw new ArgumentException("The escrow public key is not a tagged P-256 key.", nameof(tagged));
        var key = ECDiffieHellman.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(tagged["p256:v1:".Length..]), out _);
            // The key-size check rejects keys on other curves that parse correctly as SPKI.
            if (key.KeySize != 256)
                throw new ArgumentException("The escrow public key is not a P-256 key.", nameof(tagged));
            return key;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            key.Dispose();
            throw new ArgumentException("The escrow public key is not a P-256 key.", nameof(tagged), exception);
        }
    }
}
