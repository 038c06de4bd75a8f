using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Security;

/// <summary>
/// Stand-in only: but at least it does not hand the key back with a shrug.
/// It hides the key so that nothing can quietly take a copy - development
/// records, demo data - but it is NOT protection: it lives in this source
/// and the master build runs straight from it, so every copy holds the same
/// hiding. It may not be used on Windows and exists to be replaced.
/// </summary>
public sealed class DevelopmentKeyWrapper : IKeyWrapper
{
    /// <summary>
    /// The prefix both marks a wrapped key as this wrapper's and is bound into every frame as
    /// associated data, so changing it leaves every existing wrap unreadable.
    /// </summary>
    public const string Tag = "dev:v2:";

    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly byte[] _key;

    public DevelopmentKeyWrapper(string? machine = null)
        : this(machine, OperatingSystem.IsWindows)
    {
    }

    // The hook is to act like the other platform. The tier's unit tests do not
    // run on Windows; without it the Windows-refusal branch of the development
    // wrapper could never be exercised by a test.
    internal DevelopmentKeyWrapper(string? machine, Func<bool> isWindows)
    {
        ArgumentNullException.ThrowIfNull(isWindows);
        if (isWindows())
        {
            // Windows always has DPAPI; the register uses it and never asks
            // for this. Making it before the key service understands that
            // would be a mistake to live with silently, so it is not possible.
            throw new PlatformNotSupportedException(
                "The development key wrapper is not protection and is never used on Windows; the register uses DPAPI there.");
        }

        machine ??= Environment.MachineName;
        // The key depends only on the machine name, so renaming the computer leaves every earlier
        // wrap unopenable.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(
            "LordaRexPos development key wrapper v1\0" + machine));
        // The mark is NEVER the name above: a name can be given to another
        // computer to impersonate it, and the mark is allowed to be written
        // down and told - so it names a computer and opens nothing (KeyHome).
        Computer = KeyHome.MarkOf(machine);
        Description = "development stand-in for DPAPI (" + machine + ") - not protection";
    }

    public string Description { get; }

    public string Computer { get; }

    public string Wrap(KeyPurpose purpose, ReadOnlySpan<byte> key)
    {
        // The tag and the key's purpose are bound into the frame, so a
        // wrapped key opens only for the purpose it was wrapped for.
        var associated = Associated(purpose);

        // A fresh random nonce per wrap; AES-GCM must never reuse a nonce under the same key, and
        // every wrap on one machine shares _key.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        // Frame layout is nonce, then ciphertext of the key's own length, then the tag; a 32-byte
        // key gives 12 + 32 + 16 = 60 bytes.
        var frame = new byte[NonceBytes + key.Length + TagBytes];
        nonce.CopyTo(frame, 0);
        using (var gcm = new AesGcm(_key, TagBytes))
        {
            gcm.Encrypt(
                nonce,
                key,
                frame.AsSpan(NonceBytes, key.Length),
                frame.AsSpan(NonceBytes + key.Length),
                associated);
        }
        return Tag + Convert.ToBase64String(frame);
    }

    public byte[]? Unwrap(KeyPurpose purpose, string wrapped)
    {
        // A missing or foreign prefix is answered with null, the same as a failed open, never with
        // an exception.
        if (string.IsNullOrEmpty(wrapped) || !wrapped.StartsWith(Tag, StringComparison.Ordinal))
            return null;

        try
        {
            var frame = Convert.FromBase64String(wrapped[Tag.Length..]);
            // Anything shorter than nonce plus tag cannot be a frame; an empty key still gives
            // exactly 28 bytes and unwraps to an empty array.
            if (frame.Length < NonceBytes + TagBytes)
                return null;

            var cipher = frame.Length - NonceBytes - TagBytes;
            var key = new byte[cipher];
            using var gcm = new AesGcm(_key, TagBytes);
            gcm.Decrypt(
                frame.AsSpan(0, NonceBytes),
                frame.AsSpan(NonceBytes, cipher),
                frame.AsSpan(NonceBytes + cipher),
                key,
                Associated(purpose));
            return key;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // A frame that was altered, or wrapped for another purpose, fails here.
            return null;
        }
    }

    // The algorithm's tag, then a NUL, then the purpose's label.
    private static byte[] Associated(KeyPurpose purpose)
    {
        // Built anew on each call, so Wrap and Unwrap always agree on the bytes as long as Tag and
        // the purpose label stay the same.
        var code = Encoding.ASCII.GetBytes(Tag);
        const byte Separator = 0;
        var label = KeyPurposes.Label(purpose);
        var associated = new byte[code.Length + 1 + label.Length];
        Buffer.BlockCopy(code, 0, associated, 0, code.Length);
        associated[code.Length] = Separator;
        Buffer.BlockCopy(label, 0, associated, code.Length + 1, label.Length);
        return associated;
    }
}
