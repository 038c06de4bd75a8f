using System.Globalization;
using System.Security.Cryptography;

namespace JalmeTia.Core.Security;

/// <summary>
/// Who a register is to the others: its station and the public half of its signing key, written
/// "p256:v1:" and the base64 of the key's SubjectPublicKeyInfo. The fingerprint and the pairing code
/// follow from the key alone; the station plays no part in them.
/// </summary>
public sealed record RegisterIdentity(int Station, string PublicKey)
{
    /// <summary>What every public key a register carries starts with.</summary>
    public const string Tag = "p256:v1:";

    /// <summary>The letters a pairing code is spelt in: no 0, 1, I or O, which read as each other.</summary>
    private const string CodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>The identity of <paramref name="key"/> at <paramref name="station"/>.</summary>
    public static RegisterIdentity From(int station, ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return new(station, Tag + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Why this is not a register's identity; null when it is: a station of 1 or more, and
    /// a P-256 public key written exactly as <see cref="From"/> writes it.</summary>
    public string? Problem()
    {
        if (Station < 1) return "a register's station is 1 or more";
        return KeyBytes() is null ? "a register's key is \"" + Tag + "\" and a P-256 public key" : null;
    }

    /// <summary>The SHA-256 of the key, 64 lower-case hex characters; empty when the key is not one.</summary>
    public string Fingerprint => KeyBytes() is { } key ? Convert.ToHexStringLower(SHA256.HashData(key)) : string.Empty;

    /// <summary>The twelve letters and digits a new register shows for an admin to type, in three
    /// groups of four (K7Q2-9MXA-4RTB), taken from the start of the fingerprint; empty when the key is
    /// not one.</summary>
    public string PairingCode
    {
        get
        {
            if (KeyBytes() is not { } key) return string.Empty;
            var hash = SHA256.HashData(key);
            var code = new char[14];
            // Five bits of the hash per letter, the first sixty bits in order.
            for (int i = 0, at = 0; i < 12; i++)
            {
                var bit = i * 5;
                var value = ((hash[bit / 8] << 8 | hash[bit / 8 + 1]) >> (11 - bit % 8)) & 31;
                if (i is 4 or 8) code[at++] = '-';
                code[at++] = CodeAlphabet[value];
            }
            return new string(code);
        }
    }

    /// <summary>The key's SubjectPublicKeyInfo, or null when <see cref="PublicKey"/> is not a P-256
    /// key in exactly the form <see cref="From"/> writes.</summary>
    private byte[]? KeyBytes()
    {
        if (PublicKey is null || !PublicKey.StartsWith(Tag, StringComparison.Ordinal)) return null;
        byte[] spki;
        try { spki = Convert.FromBase64String(PublicKey[Tag.Length..]); }
        catch (FormatException) { return null; }
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            // The whole text has to be the key, on the P-256 curve, and written back the same: no
            // other spelling of one key passes as it.
            if (read != spki.Length || key.KeySize != 256
                || key.ExportParameters(false).Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value
                || Tag + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) != PublicKey)
                return null;
        }
        catch (CryptographicException) { return null; }
        return spki;
    }

    public override string ToString() =>
        "Register " + Station.ToString(CultureInfo.InvariantCulture) + " (pairing code " + PairingCode + ")";
}
