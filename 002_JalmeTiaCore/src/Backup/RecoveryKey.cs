using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Backup;

/// <summary>
/// What a company holds to restore its own backups when every station is gone
/// together with the key in the cashbox.
/// </summary>
/// <remarks>
/// A line a person writes down on paper. 32 random bytes are the company's
/// data key; 52 letters are those bytes, and 4 more come from a SHA-256 of
/// them, so a slip on the way up or down the line is refused instead of
/// restoring a guessed key.
/// Parse returns null for anything that is not exactly one of these lines;
/// whether the data key opens this company's database is for whoever opens it
/// to say.
/// </remarks>
public static class RecoveryKey
{
    // Thirty-two letters and digits, with 0, 1, I and O left out so that none
    // is misread for another.
    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    private const int KeyChars = 52; // 32 bytes, five bits at a time, the last letter padded
    private const int CheckChars = 4; // taken from the first three bytes of a SHA-256
    private const int KeyBytes = 32;

    public static string Format(ReadOnlySpan<byte> dataKey)
    {
        if (dataKey.Length != KeyBytes)
            throw new ArgumentException($"A company data key is {KeyBytes} bytes.", nameof(dataKey));

        var chars = new StringBuilder(KeyChars + CheckChars);
        Encode(dataKey, KeyChars, chars);
        // Only the first 20 of these 24 bits fit in the 4 check letters, because Encode stops once
        // it has written the count it was given.
        Encode(SHA256.HashData(dataKey).AsSpan(0, 3), CheckChars, chars);

        var sheet = chars.ToString();
        // 52 key letters plus 4 check letters make 56, so the line is exactly seven groups of
        // eight joined by six dashes.
        return string.Join('-', Enumerable.Range(0, sheet.Length / 8)
            .Select(i => sheet.Substring(i * 8, 8)));
    }

    /// <summary>
    /// The data key a line the shop typed out, or null when it is not one.
    /// Capitals, spaces and the dashes are all forgiven: the paper is for
    /// people, and the 4 letters on the end are what catches a slip.
    /// </summary>
    public static byte[]? Parse(string? typed)
    {
        if (typed is null) return null;

        // Upper-casing comes first so a line typed in lower case still matches the alphabet.
        // Keeping only letters and digits is what drops the dashes and spaces.
        var chars = new string(typed.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (chars.Length != KeyChars + CheckChars
            || chars.Any(c => !Alphabet.Contains(c, StringComparison.Ordinal))) return null;

        var dataKey = Decode(chars[..KeyChars], KeyBytes);
        if (dataKey is null) return null;

        var recheck = new StringBuilder();
        Encode(SHA256.HashData(dataKey).AsSpan(0, 3), CheckChars, recheck);
        if (!string.Equals(recheck.ToString(), chars[KeyChars..], StringComparison.Ordinal))
        {
            // A key that failed its check is wiped before it is dropped, so a mistyped key is not
            // left in memory.
            CryptographicOperations.ZeroMemory(dataKey);
            return null;
        }

        return dataKey;
    }

    /// <summary>
    /// The bytes, five bits at a time, cut or padded out to
    /// <paramref name="chars"/> letters with zeroes.
    /// </summary>
    private static void Encode(ReadOnlySpan<byte> bytes, int chars, StringBuilder into)
    {
        var bits = 0;
        var value = 0;
        var written = 0;
        foreach (var b in bytes)
        {
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5 && written < chars)
            {
                bits -= 5;
                into.Append(Alphabet[(value >> bits) & 31]);
                written++;
            }
        }

        if (written < chars && bits > 0)
        {
            // The leftover bits go to the top of the last letter with zeroes below them. That zero
            // padding is what Decode checks for.
            into.Append(Alphabet[(value << (5 - bits)) & 31]);
            written++;
        }

        while (written < chars)
        {
            into.Append(Alphabet[0]);
            written++;
        }
    }

    /// <summary>The <paramref name="bytes"/> the letters are, or null when their tail is not a clean fit.</summary>
    private static byte[]? Decode(string chars, int bytes)
    {
        var all = new byte[bytes];
        var bits = 0;
        var value = 0;
        var written = 0;
        foreach (var c in chars)
        {
            value = (value << 5) | Alphabet.IndexOf(c, StringComparison.Ordinal);
            bits += 5;
            // A letter adds only 5 bits, so at most one byte is ever ready per letter, and an if
            // is enough.
            if (bits >= 8 && written < bytes)
            {
                bits -= 8;
                all[written++] = (byte)((value >> bits) & 0xFF);
            }
        }

        // 52 letters carry 260 bits, 4 more than 32 bytes hold. Those 4 must be zero, as Format
        // wrote them; a line with anything else there is refused.
        return written == bytes && (value & ((1 << bits) - 1)) == 0 ? all : null;
    }
}
