using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace JalmeTia.Core.Security;

/// <summary>
/// Turn a key's seed into the signing key <b>every</b> computer turns it into: the P-256 scalar
/// and its public point are worked out here with the curve's published parameters, not left to
/// the crypto library, so the key that comes out of a seed is the same on every OS.
/// </summary>
/// <remarks>
/// Group operations are the textbook ones, <b>not constant-time</b>. The seed is read as the
/// scalar; while that is zero or not below n, it is replaced by its SHA-256.
/// </remarks>
public static class P256Scalar
{
    /// <summary>The key a seed turns into.</summary>
    public static ECDsa KeyFrom(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != 32) { throw new ArgumentException("A seed is 32 bytes.", nameof(seed)); }

        var scratch = seed.ToArray(); // the seed, then its SHA-256 while that is not a usable scalar
        try
        {
            var d = new BigInteger(scratch, isUnsigned: true, isBigEndian: true);
            // A zero seed or one at or above n is hashed again, repeatedly, until the value lies
            // in 1..n-1, so every seed yields a key and the same one everywhere.
            while (d.IsZero || d >= N)
            {
                scratch = SHA256.HashData(scratch);
                d = new BigInteger(scratch, isUnsigned: true, isBigEndian: true);
            }
            var (qx, qy) = Multiply(d);
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = Bytes(d),
                Q = new ECPoint { X = Bytes(qx), Y = Bytes(qy) },
            };
            try
            {
                var key = ECDsa.Create();
                try { key.ImportParameters(parameters); return key; }
                catch { key.Dispose(); throw; }
            }
            finally { CryptographicOperations.ZeroMemory(parameters.D); }
        }
        finally { CryptographicOperations.ZeroMemory(scratch); }
    }

    private static readonly BigInteger P  = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    private static readonly BigInteger A   = P - 3;
    internal static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    private static readonly BigInteger Gx = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
    private static readonly BigInteger Gy = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");

    /// <summary>Multiply the curve's base point by a scalar in 1..n-1 (double and add).</summary>
    internal static (BigInteger X, BigInteger Y) Multiply(BigInteger d)
    {
        if (d.IsZero || d >= N) { throw new ArgumentOutOfRangeException(nameof(d), "A P-256 scalar is 1 to n-1."); }
        (BigInteger X, BigInteger Y)? r = null; // null stands for the point at infinity
        // Starting from the highest set bit, each step doubles and then adds G when the bit is
        // set; r is still null before the first set bit.
        for (var bit = (int)d.GetBitLength() - 1; bit >= 0; bit--)
        {
            // Before the first set bit r is null and the doubled (0,0) result is thrown away,
            // because the bit at the top is always set and replaces it with G.
            r = Add(r ?? (0, 0), r ?? (0, 0));
            if (!((d >> bit & BigInteger.One).IsZero)) { r = r is { } sum ? Add(sum, (Gx, Gy)) : (Gx, Gy); }
        }
        return r!.Value;
    }

    private static (BigInteger X, BigInteger Y)? Add((BigInteger X, BigInteger Y) p, (BigInteger X, BigInteger Y) q)
    {
        BigInteger slope;
        if (p.X == q.X)
        {
            // Equal x with opposite y, or a doubled point whose y is 0, gives the point at
            // infinity, shown as null.
            if (Mod(p.Y + q.Y).IsZero) { return null; }
            slope = Mod((3 * p.X * p.X + A) * Inverse(2 * p.Y));
        }
        else
        {
            slope = Mod((q.Y - p.Y) * Inverse(q.X - p.X));
        }
        var x = Mod(slope * slope - p.X - q.X);
        var y = Mod(slope * (p.X - x) - p.Y);
        return (x, y);
    }

    /// <summary>
    /// P is prime, so v^(P-2) mod P is the inverse of v by Fermat's little theorem.
    /// </summary>
    private static BigInteger Inverse(BigInteger v) => BigInteger.ModPow(Mod(v), P - 2, P);

    private static BigInteger Mod(BigInteger v)
    {
        var r = BigInteger.Remainder(v, P);
        // BigInteger.Remainder keeps the sign of v, so negative differences from the slope
        // formulas are moved back into 0..P-1.
        return r.Sign < 0 ? r + P : r;
    }

    internal static byte[] Bytes(BigInteger v)
    {
        var b = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (b.Length == 32) { return b; }
        var padded = new byte[32];
        // Values with leading zero bytes come out shorter than 32 bytes; they are padded on the
        // left because ECParameters expects fixed-length coordinates.
        b.CopyTo(padded, 32 - b.Length);
        return padded;
    }

    /// <summary>
    /// The leading "0" keeps HexNumber parsing from reading a top bit of F as a negative number.
    /// </summary>
    private static BigInteger Hex(string hex) => BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
