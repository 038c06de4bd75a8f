using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Security;

/// <summary>
/// How a register's key signs and how anyone checks it: ECDSA P-256 with SHA-256 over
/// <see cref="ProtocolLabels.RegisterSignature"/>, the purpose and a newline, then the message, so a
/// signature made for one purpose never passes for another. A signature is written as the base64 of
/// r and s, 32 bytes each, with s the lower of its two equal forms.
/// </summary>
public static class RegisterSignatures
{
    /// <summary>Signs <paramref name="message"/> for <paramref name="purpose"/> with <paramref name="key"/>.</summary>
    public static string Sign(ECDsa key, string purpose, ReadOnlySpan<byte> message)
    {
        ArgumentNullException.ThrowIfNull(key);
        var signature = key.SignData(Signed(purpose, message), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Canonical(Convert.ToBase64String(signature))!;
    }

    /// <summary>Signs the UTF-8 bytes of <paramref name="text"/> for <paramref name="purpose"/>, through the signer.</summary>
    public static string Sign(IRegisterSigner signer, string purpose, string text)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(text);
        return signer.Sign(purpose, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Whether <paramref name="signature"/> is <paramref name="identity"/>'s key over
    /// <paramref name="message"/> for <paramref name="purpose"/>. A key or a signature that does not
    /// read is false, never an exception.</summary>
    public static bool Verify(RegisterIdentity identity, string purpose, ReadOnlySpan<byte> message, string? signature)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (identity.Problem() is not null || Canonical(signature) is null) return false;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.PublicKey[RegisterIdentity.Tag.Length..]), out _);
        return key.VerifyData(Signed(purpose, message), Convert.FromBase64String(signature!), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Whether <paramref name="signature"/> is <paramref name="identity"/>'s key over the
    /// UTF-8 bytes of <paramref name="text"/> for <paramref name="purpose"/>.</summary>
    public static bool Verify(RegisterIdentity identity, string purpose, string text, string? signature)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Verify(identity, purpose, Encoding.UTF8.GetBytes(text), signature);
    }

    /// <summary>The one form a signature has, whichever of its two equal forms was given, so two
    /// copies of one signature compare equal; null when the text is not a signature at all.</summary>
    public static string? Canonical(string? signature)
    {
        if (string.IsNullOrEmpty(signature)) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(signature); }
        catch (FormatException) { return null; }
        if (bytes.Length != 64) return null;
        var r = new BigInteger(bytes.AsSpan(0, 32), isUnsigned: true, isBigEndian: true);
        var s = new BigInteger(bytes.AsSpan(32), isUnsigned: true, isBigEndian: true);
        if (r.IsZero || r >= P256Scalar.N || s.IsZero || s >= P256Scalar.N) return null;
        // s and n - s verify alike; the lower one is the form kept.
        if (s > P256Scalar.N / 2) P256Scalar.Bytes(P256Scalar.N - s).CopyTo(bytes, 32);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>The bytes a signature covers: the label, the purpose and a newline, then the message.</summary>
    private static byte[] Signed(string purpose, ReadOnlySpan<byte> message)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        var label = ProtocolLabels.RegisterSignature;
        var said = Encoding.UTF8.GetBytes(purpose + "\n");
        var all = new byte[label.Length + said.Length + message.Length];
        label.CopyTo(all);
        said.CopyTo(all, label.Length);
        message.CopyTo(all.AsSpan(label.Length + said.Length));
        return all;
    }
}
