using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalmeTia.Core.StoredValue;

/// <summary>
/// The gift-card code: 16 characters from <see cref="Alphabet"/> in its native form, four dashed
/// groups in print. The ledger account of a card is the code, hashed (<see cref="AccountId"/>), and
/// <see cref="Redact"/> scrubs codes out of text.
/// </summary>
public static partial class GiftCardCode
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>A fresh code: 15 random symbols from the 32 unambiguous ones, plus a check character.</summary>
    public static string Generate()
    {
        Span<char> body = stackalloc char[16];
        // GetInt32 draws uniformly from 0 to 31, so each symbol is unbiased: 15 symbols give 32^15
        // = 2^75 codes.
        for (var i = 0; i < 15; i++) body[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        // the 16th is a check character (see CheckCharacter)
        body[15] = CheckCharacter(body[..15]);
        // Returned in print form with dashes; Normalise removes them again before any check or
        // hash.
        return Format(new string(body));
    }

    /// <summary>Upper case, ASCII letters and digits only. Dashes are print, and a till does not type them.</summary>
    public static string Normalise(string code) =>
        new((code ?? string.Empty).ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>Whether a code has the shape a till generates: 16 alphabet symbols whose last is the
    /// check character of the first 15.</summary>
    public static bool IsGenerated(string? code)
    {
        // Normalise turns null into an empty string, so a null code gives length 0 and false
        // rather than throwing.
        var code16 = Normalise(code!);
        return code16.Length == 16 && code16.All(c => Alphabet.Contains(c, StringComparison.Ordinal))
            && CheckCharacter(code16.AsSpan(0, 15)) == code16[15];
    }

    /// <summary>Whether a code may name an account: a generated one, or a preprinted one of 8 to 32
    /// characters.</summary>
    public static bool IsAcceptable(string? code, bool preprinted) =>
        IsGenerated(code) || (preprinted && Normalise(code!).Length is >= 8 and <= 32);

    /// <summary>Whether this is a card number: 1 to 32 characters once normalised.</summary>
    public static bool IsCardNumber(string? code)
    {
        var length = Normalise(code!).Length;
        return length is >= 1 and <= 32;
    }

    /// <summary>The ledger account of a card: the code, hashed, so the card's number never travels with
    /// its balance.</summary>
    public static string AccountId(string code) =>
        "gc:" + Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes("ofp-gift-card|" + Normalise(code)))).Substring(0, 32);

    /// <summary>The ledger account a code resolves to, labelled with the code's last four characters.</summary>
    public static StoredValueRef Ref(string code)
    {
        var key = Normalise(code);
        return new StoredValueRef(StoredValueKind.GiftCard, AccountId(code),
            "Gift card ****" + key[^Math.Min(4, key.Length)..]);
    }

    /// <summary>The printed form: four groups. Codes of any other length are returned as normalised.</summary>
    public static string Format(string code)
    {
        var key = Normalise(code);
        // Chunk(4) on 16 characters gives exactly four groups, for example ABCD-EFGH-JKLM-NPQR.
        return key.Length != 16 ? key : string.Join('-', key.Chunk(4).Select(c => new string(c)));
    }

    /// <summary>Replaces every run shaped like a card code, plain or in dashed groups, with a placeholder.
    /// Lowercase hex ids and runs inside a GUID are left alone.</summary>
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var guids = GuidPattern().Matches(text);
        // The two exceptions stop ordinary ids from being scrubbed: a 16-digit lowercase hex id
        // with at least one letter, and a run that lies wholly inside a dashed GUID.
        return CodePattern().Replace(text, m => (IsLowerHexId(m.Value) || InsideGuid(m, guids))
            ? m.Value : "[gift card code removed]");
    }
    private static bool InsideGuid(Match run, MatchCollection guids)
    {
        foreach (Match g in guids)
            if (run.Index >= g.Index && run.Index + run.Length <= g.Index + g.Length) return true;
        return false;
    }

    /// <summary>
    /// All-digit runs are not exempt here, because a code can be digits only.
    /// </summary>
    private static bool IsLowerHexId(string run) =>
        run.Length == 16 && run.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')
        && run.Any(c => c is >= 'a' and <= 'f');

    // Four groups of four code symbols, in either case, with optional dashes between them, not bordered
    // by another letter or digit.
    [GeneratedRegex(@"(?<![A-Za-z0-9])[2-9A-HJ-NP-Za-hj-np-z]{4}-?[2-9A-HJ-NP-Za-hj-np-z]{4}-?[2-9A-HJ-NP-Za-hj-np-z]{4}-?[2-9A-HJ-NP-Za-hj-np-z]{4}(?![A-Za-z0-9])")]
    private static partial Regex CodePattern();

    // A GUID in its dashed form, not bordered by another letter or digit.
    [GeneratedRegex(@"(?<![A-Za-z0-9])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?![A-Za-z0-9])")]
    private static partial Regex GuidPattern();

    /// <summary>The 16th character: a weighted sum of the body's symbol values (weights 1 and 3
    /// alternating), taken so that the total comes out a multiple of the alphabet's size.</summary>
    private static char CheckCharacter(ReadOnlySpan<char> body)
    {
        int sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            // The caller has already checked that every symbol is in the alphabet. Here a symbol
            // outside it would give -1 and still produce a character.
            var value = Alphabet.IndexOf(body[i], StringComparison.Ordinal);
            // Weight 3 has no common factor with 32, so changing a single symbol always changes
            // the sum mod 32.
            sum += value * (i % 2 == 0 ? 1 : 3);   // odd weights: any single substitution is caught
        }
        // The outer modulo turns a remainder of 0 into index 0 rather than 32. For example, sum 70
        // gives 70 mod 32 = 6, and (32 - 6) mod 32 = 26.
        return Alphabet[(Alphabet.Length - sum % Alphabet.Length) % Alphabet.Length];
    }
}
