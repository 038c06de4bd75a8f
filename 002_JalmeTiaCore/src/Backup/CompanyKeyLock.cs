/*
 * Wraps a 32-byte company data key under a password. Lock turns the password into a 32-byte
 * AES-GCM key with Argon2id or PBKDF2-SHA256, encrypts the data key, and stores nonce, ciphertext
 * and tag as one base64 string. The key id from BackupKeys.KeyId goes in as associated data, so a
 * locking moved under another id does not open. Open reverses this and answers every failure with
 * null. Both run Acceptable on the kdf first, which bounds the work a stored kdf can ask for.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace JalmeTia.Core.Backup;

public sealed record LockedCompanyKey(string KeyId, CompanyKeyKdf Kdf, string Locked);

public static class CompanyKeyLock
{
    public const string Argon2idName = "Argon2id";
    public const string Pbkdf2Name = "PBKDF2-SHA256";

    public const int MinMemoryKiB = 19456, MaxMemoryKiB = 262144;
    public const int MinPasses = 2, MaxPasses = 10;
    public const int MinLanes = 1, MaxLanes = 8;
    public const int MinIterations = 600_000, MaxIterations = 10_000_000;
    public const int MaxPasswordLength = 200;

    const int SaltBytes = 16, NonceBytes = 12, KeyBytes = 32, TagBytes = 16;

    public static CompanyKeyKdf NewKdf(byte[] salt) =>
        new(Argon2idName, 3, Convert.ToBase64String(salt), 65536, 1);

    /// <summary>
    /// A fresh 16-byte salt and 12-byte nonce each call, so locking the same key twice gives
    /// different strings.
    /// </summary>
    public static LockedCompanyKey Lock(ReadOnlySpan<byte> dataKey, string password) =>
        Lock(dataKey, password, NewKdf(RandomNumberGenerator.GetBytes(SaltBytes)),
            RandomNumberGenerator.GetBytes(NonceBytes));

    internal static LockedCompanyKey Lock(
        ReadOnlySpan<byte> dataKey, string password, CompanyKeyKdf kdf, byte[] nonce)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(kdf);
        if (dataKey.Length != KeyBytes)
            throw new ArgumentException($"A company data key is {KeyBytes} bytes.", nameof(dataKey));
        if (!Acceptable(kdf) || nonce.Length != NonceBytes)
            throw new ArgumentException("Not a locking this program makes.");
        // The same string goes in twice, so only the empty and length checks can fail here.
        if (PasswordProblem(password, password) is { } why)
            throw new ArgumentException(why, nameof(password));
        string id = BackupKeys.KeyId(dataKey);
        byte[] key = Derive(password, kdf);
        // The derived key is zeroed in finally, whether encryption succeeds or throws.
        try
        {
            // Layout: bytes 0–11 nonce, 12–43 ciphertext, 44–59 tag, 60 bytes in all.
            byte[] sealed_ = new byte[NonceBytes + KeyBytes + TagBytes];
            nonce.CopyTo(sealed_, 0);
            using var aead = new AesGcm(key, TagBytes);
            aead.Encrypt(nonce, dataKey,
                sealed_.AsSpan(NonceBytes, KeyBytes), sealed_.AsSpan(NonceBytes + KeyBytes),
                AssociatedData(id));
            return new(id, kdf, Convert.ToBase64String(sealed_));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    // null 就是锁不开：密码错、密钥与 keyId 不符、不认识的 kdf，都是 null。
    public static byte[]? Open(LockedCompanyKey locked, string password)
    {
        ArgumentNullException.ThrowIfNull(locked);
        ArgumentNullException.ThrowIfNull(password);
        // These cheap checks run before Derive, so a bad record costs no key derivation.
        if (locked.Kdf is null || !Acceptable(locked.Kdf)
            || password.Length is 0 or > MaxPasswordLength
            || locked.KeyId is not { Length: 16 })
            return null;
        byte[] sealed_;
        try { sealed_ = Convert.FromBase64String(locked.Locked ?? string.Empty); }
        catch (FormatException) { return null; }
        // Anything but the 60-byte layout Lock writes is refused.
        if (sealed_.Length != NonceBytes + KeyBytes + TagBytes) return null;
        byte[] key = Derive(password, locked.Kdf);
        var opened = new byte[KeyBytes];
        try
        {
            using var aead = new AesGcm(key, TagBytes);
            aead.Decrypt(sealed_.AsSpan(0, NonceBytes),
                sealed_.AsSpan(NonceBytes, KeyBytes), sealed_.AsSpan(NonceBytes + KeyBytes),
                opened, AssociatedData(locked.KeyId));
        }
        catch (AuthenticationTagMismatchException)
        {
            // 密码错了。
            CryptographicOperations.ZeroMemory(opened);
            return null;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        // Even after the tag checks out, the id is recomputed from the opened key; a mismatch
        // zeroes it and gives null.
        if (!string.Equals(BackupKeys.KeyId(opened), locked.KeyId, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(opened);
            return null;
        }
        // The caller owns the returned array.
        return opened;
    }

    // null 才是叫它通过。
    public static string? PasswordProblem(string password, string again)
    {
        // Checked in order: empty, then too long, then the two strings must match ordinally,
        // before any normalization.
        if (string.IsNullOrEmpty(password)) return "Type the owner's password for owner-portal.example.";
        if (password.Length > MaxPasswordLength)
            return $"A password here is at most {MaxPasswordLength} characters.";
        return string.Equals(password, again, StringComparison.Ordinal)
            ? null : "The two passwords are not the same.";
    }

    static bool Acceptable(CompanyKeyKdf kdf)
    {
        byte[] salt;
        try { salt = Convert.FromBase64String(kdf.Salt ?? string.Empty); }
        catch (FormatException) { return false; }
        // The salt must decode to exactly 16 bytes.
        if (salt.Length != SaltBytes) return false;
        // Argon2id needs memory 19456–262144 KiB, 2–10 passes and 1–8 lanes, all present; PBKDF2
        // needs 600000–10000000 iterations and no memory or lanes. Any other name fails. For
        // example, Argon2id with 8192 KiB is refused.
        return kdf.Name switch
        {
            Argon2idName =>
                kdf.MemoryKiB is { } memory and >= MinMemoryKiB and <= MaxMemoryKiB
                && kdf.Iterations is >= MinPasses and <= MaxPasses
                && kdf.Parallelism is { } lanes && lanes is >= MinLanes and <= MaxLanes,
            Pbkdf2Name => kdf.Iterations is >= MinIterations and <= MaxIterations
                && kdf.MemoryKiB is null && kdf.Parallelism is null,
            _ => false,
        };
    }

    static byte[] Derive(string password, CompanyKeyKdf kdf)
    {
        // 密码的字在两台电脑里是同一串字节。
        byte[] pass = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC));
        // Both callers have already run Acceptable, so Salt decodes here.
        byte[] salt = Convert.FromBase64String(kdf.Salt!);
        try
        {
            if (kdf.Name == Argon2idName)
            {
                using var argon = new Argon2id(pass)
                {
                    Salt = salt,
                    Iterations = kdf.Iterations,
                    MemorySize = kdf.MemoryKiB ?? 0,
                    DegreeOfParallelism = kdf.Parallelism ?? 0,
                };
                return argon.GetBytes(KeyBytes);
            }
            // Only PBKDF2 reaches this point, since Acceptable lets no third name through.
            return Rfc2898DeriveBytes.Pbkdf2(pass, salt, kdf.Iterations,
                HashAlgorithmName.SHA256, KeyBytes);
        }
        finally { CryptographicOperations.ZeroMemory(pass); }
    }

    // 把 keyId 绑进附加数据。
    static byte[] AssociatedData(string keyId)
    {
        ReadOnlySpan<byte> label = ProtocolLabels.CompanyKeyPasswordLock;
        // Label bytes followed by one ASCII byte per keyId character.
        var data = new byte[label.Length + keyId.Length];
        label.CopyTo(data);
        Encoding.ASCII.GetBytes(keyId.AsSpan(), data.AsSpan(label.Length));
        return data;
    }
}
