using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Security;

/// <summary>
/// The admin's approval identity, derived on demand from the admin PIN: a P-256 key pair, which
/// signs exactly like a till's key -- <see cref="RegisterSignatures"/>, over the UTF-8 bytes of the
/// content -- so anyone holding a signed event can check it with <see cref="AdminApprovalKeys.Verify"/>.
/// The stored form:
///
///   approval-p256$(iterations)$(base64 salt, at least 16 bytes)$(register public key)
///
/// Deriving the key is one stretch of PBKDF2 work; signing re-derives from the PIN the admin
/// enters again.
/// </summary>
public static class AdminApprovalKeys
{
    /// <summary>The stored form's scheme.</summary>
    public const string Scheme = "approval-p256";

    /// <summary>The labels into every key's derivation; see <see cref="ProtocolLabels"/>.</summary>
    private static ReadOnlySpan<byte> Label => ProtocolLabels.AdminApprovalKey;

    private const int SaltBytes = 16;

    /// <summary>The stored form for <paramref name="pin"/>, with a fresh salt, at the given iterations.</summary>
    public static string Derive(ReadOnlySpan<char> pin, int iterations)
    {
        // Parse rejects fewer than 1000 iterations too, so every stored form this writes can be
        // read back.
        ArgumentOutOfRangeException.ThrowIfLessThan(iterations, 1000);

        // A fresh salt each call means deriving the same PIN twice gives two different stored
        // forms and two different keys.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        using var key = PrivateKey(pin, salt, iterations);
        // Only the public key is stored; the private key is disposed here and re-derived from the
        // PIN whenever it is needed.
        return $"{Scheme}${iterations.ToString(CultureInfo.InvariantCulture)}${Convert.ToBase64String(salt)}${RegisterIdentity.From(1, key).PublicKey}";
    }

    /// <summary>Split a stored approval key, valid or not.</summary>
    /// <exception cref="FormatException"><paramref name="stored"/> is not one.</exception>
    public static (int Iterations, byte[] Salt, string PublicKey) Parse(string stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var parts = stored.Split('$');
        // NumberStyles.None refuses signs, spaces and separators, so "+5000" or " 5000" is not
        // read as an iteration count.
        if (parts.Length != 4 || parts[0] != Scheme
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations < 1000
            || !parts[3].StartsWith("p256:v1:", StringComparison.Ordinal))
        {
            throw new FormatException("Not a stored approval key.");
        }

        byte[] salt;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException)
        {
            // A bad base64 salt gives the same message as every other malformed part, so a caller
            // sees one kind of failure.
            throw new FormatException("Not a stored approval key.");
        }

        // The public key is checked through RegisterIdentity's own Problem(), not only by its
        // "p256:v1:" prefix.
        if (salt.Length < SaltBytes || new RegisterIdentity(1, parts[3]).Problem() is not null)
        {
            throw new FormatException("Not a stored approval key.");
        }

        return (iterations, salt, parts[3]);
    }

    /// <summary>
    /// Stretch a PIN into a P-256 private key: PBKDF2 with SHA-256 over the label and the salt,
    /// 32 bytes, which <see cref="P256Scalar"/> turns into the key. The stretched bytes are wiped
    /// afterwards. Callers dispose the returned key.
    /// </summary>
    public static ECDsa PrivateKey(ReadOnlySpan<char> pin, byte[] salt, int iterations)
    {
        ArgumentNullException.ThrowIfNull(salt);

        // The label goes before the salt in the PBKDF2 salt input, so a key derived here cannot
        // equal one derived under another label from the same PIN and salt.
        var preimage = new byte[Label.Length + salt.Length];
        Label.CopyTo(preimage);
        salt.CopyTo(preimage, Label.Length);
        // With iterations at the stored count, e.g. 200000, this is the slow step that both Derive
        // and Matches pay once.
        var scalar = Rfc2898DeriveBytes.Pbkdf2(pin, preimage, iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            return P256Scalar.KeyFrom(scalar);
        }
        finally
        {
            // The raw scalar is wiped even when KeyFrom throws; only the returned ECDsa keeps the
            // secret.
            CryptographicOperations.ZeroMemory(scalar);
        }
    }

    /// <summary>
    /// Whether <paramref name="pin"/> is the admin PIN <paramref name="stored"/> was derived from, at
    /// its owner's derivation iterations.
    /// </summary>
    /// <exception cref="FormatException"><paramref name="stored"/> is not a stored approval key.</exception>
    public static bool Matches(ReadOnlySpan<char> pin, string stored)
    {
        // A malformed stored form throws FormatException here rather than returning false; Verify
        // catches it, Matches does not.
        var (iterations, salt, publicKey) = Parse(stored);

        using var key = PrivateKey(pin, salt, iterations);
        // Comparing derived public keys checks the PIN without keeping any PIN hash besides the
        // stored form.
        return string.Equals(RegisterIdentity.From(1, key).PublicKey, publicKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether <paramref name="signature"/> is this approval key over <paramref name="content"/> under
    /// <paramref name="purpose"/> -- <see cref="RegisterSignatures.Verify"/> applied to the key's own
    /// public part; false when <paramref name="stored"/> is not a stored approval key.
    /// </summary>
    public static bool Verify(string stored, string purpose, string content, string signature)
    {
        ArgumentNullException.ThrowIfNull(stored);

        string publicKey;
        try
        {
            publicKey = Parse(stored).PublicKey;
        }
        catch (FormatException)
        {
            // A malformed stored key reads as a failed signature, never an exception.
            return false;
        }

        return RegisterSignatures.Verify(new RegisterIdentity(1, publicKey), purpose, content, signature);
    }
}

/// <summary>
/// An administrator's approval signer: their admin PIN reconstituted as a key pair
/// (<see cref="AdminApprovalKeys.PrivateKey"/>). Not the till's <see cref="RegisterIdentity"/>:
/// the key belongs to the administrator across registers. <b>Thread-safe only through its own
/// lock</b>; a caller disposes it once consumed.
/// </summary>
public sealed class AdminApprovalSigner : IDisposable
{
    private readonly ECDsa _key;
    private bool _disposed;
    private readonly System.Threading.Lock _gate = new();

    /// <param name="adminId">Whose key this is (their <see cref="Operator.Id"/>).</param>
    /// <param name="adminName">Their name where one is kept (<see cref="Operator.Name"/>), empty otherwise.</param>
    /// <param name="key">Their key pair (<see cref="AdminApprovalKeys.PrivateKey"/>); the signer owns and disposes it.</param>
    /// <param name="madeAt">When the attestation was made.</param>
    public AdminApprovalSigner(string adminId, string adminName, ECDsa key, DateTimeOffset madeAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminId);
        ArgumentNullException.ThrowIfNull(key);
        AdminId = adminId;
        AdminName = adminName ?? string.Empty;
        _key = key;
        MadeAt = madeAt;
    }

    /// <summary>Whose key this is.</summary>
    public string AdminId { get; }

    /// <summary>Their name where one is kept, empty otherwise.</summary>
    public string AdminName { get; }

    /// <summary>When the attestation was made.</summary>
    public DateTimeOffset MadeAt { get; }

    /// <summary>The public key, in <see cref="RegisterIdentity"/>'s form.</summary>
    public string PublicKey => RegisterIdentity.From(1, _key).PublicKey;

    /// <summary>
    /// Sign <paramref name="content"/> under <paramref name="purpose"/>, for
    /// <see cref="AdminApprovalKeys.Verify"/> downstream.
    /// </summary>
    public string Sign(string purpose, string content) {
        ArgumentNullException.ThrowIfNull(content);
        // The lock is taken before the disposed check, so Sign never runs against a key Dispose is
        // freeing.
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        return RegisterSignatures.Sign(_key, purpose, Encoding.UTF8.GetBytes(content));
    }

    public void Dispose()
    {
        // Dispose takes the same lock, so it waits for a running Sign and a second call does
        // nothing.
        using var scope = _gate.EnterScope();
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _key.Dispose();
    }
}
