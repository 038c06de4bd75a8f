using JalmeTia.Core.Security;

namespace JalmeTia.Core.Sales;

/// <summary>A taxpayer ID for a Form 1099: a 9-digit number written with a dash in one of two different places. What stays
/// on the register is the dash-free number SEALED by the secret protector, never the number itself. On a register with no
/// usable key the number CANNOT be sealed at all, and that is said, rather than saving the row without the number.</summary>
/// <remarks>
/// Digits only, the dashes put back by <see cref="Format"/>. Anything with letters in it is refused and asked for again. A
/// number is SAVED only when it is exactly 9 digits (<see cref="Problem"/> names the shape); a SSN may never start with 000,
/// 666 or 9, its middle two digits are never 00 and its last four are never 0000 - the one check that catches a mis-hit digit
/// without a government file to compare against, and only for <see cref="TaxIdKind.Ssn"/>, because those rules are not an
/// EIN's. The rules live here and the UI never restates them: one parser judges it.
/// </remarks>
public static class TaxId
{
    /// <summary>Why the typed value cannot be kept (naming its form), or null when it can. An empty value is refused TOO:
    /// a clear box is a refusal, never a way to take the number back out.</summary>
    public static string Problem(TaxIdKind kind, string typed)
    {
        // A null typed value is read as empty, so it gets the "Type the..." answer instead of
        // throwing.
        string restOfIt = typed?.Trim() ?? string.Empty;

        if (restOfIt.Length == 0)
            return kind == TaxIdKind.Ein ? "Type the EIN." : "Type the Social Security number.";

        // Any character other than a digit, space or dash refuses the whole value, so letters are
        // never quietly dropped by Digits.
        if (!restOfIt.All(c => char.IsAsciiDigit(c) || c is ' ' or '-'))
            return "A tax ID is digits only - spaces and dashes are fine.";

        // For an EIN this is the only check: the dash may sit anywhere, and "123456789" and "12
        // 3456789" both pass.
        string digits = Digits(restOfIt);

        if (kind is TaxIdKind.Ein)
            return digits.Length == 9 ? null
                : "An EIN is 9 digits: 2, a dash, then 7.";

        // Every SSN rule below slices the nine digits, so the length has to be settled before any
        // slice is taken.
        if (digits.Length != 9)
            return "A Social Security number is 9 digits: 3, 2, then 4.";

        // No SSN is issued starting with 000, 666 or a 9, its group (middle two) is never 00 and its serial (last four) is
        // never 0000. Judged for an SSN and no other kind: an EIN is not refused on these grounds.
        bool ssa = digits[..3] is "000" or "666" || digits[0] == '9';

        // Example: "900-12-3456" stops here, and "123-00-4567" passes this check but stops at the
        // middle-two rule.
        if (ssa)
            return "That is not a Social Security number: none starts with 000, 666 or a 9. Check the W-9.";

        if (digits[3..5] == "00")
            return "That is not a Social Security number: the middle two digits are never 00. Check the W-9.";

        if (digits[5..] == "0000")
            return "That is not a Social Security number: the last four digits are never 0000. Check the W-9.";

        return null;
    }

    /// <summary>The digits on their own, the dash and the spaces dropped - what the seal is taken of, so 12-3456789 and
    /// 123456789 are the same number in the cipher's eyes as they are on the letter.</summary>
    public static string Digits(string typed)
    {
        return new string((typed ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>The two written forms of the same nine digits: an EIN is 2-7 (<c>12-3456789</c>), a Social Security number
    /// is 3-2-4 (<c>123-45-6789</c>).</summary>
    public static string Format(TaxIdKind kind, string digits) =>
        kind is TaxIdKind.Ein
            ? digits[..2] + "-" + digits[2..]
            : $"{digits[..3]}-{digits[3..5]}-{digits[5..]}";

    /// <summary>What is shown where the number itself is not wanted: the form's shape with only the last four digits.</summary>
    public static string Mask(TaxIdKind kind, string lastFour) =>
        kind is TaxIdKind.Ein
            ? $"**-***{lastFour}"
            : $"***-**-{lastFour}";

    /// <summary>Why a tax ID cannot be sealed on this register right now, worded for the cashier. A
    /// <see cref="CompanyKeyring"/> tells "key present but cannot be opened" apart by its <see cref="CompanyKeyring.State"/>;
    /// a missing or null protector means no key at all. Null when a number CAN be sealed.</summary>
    public static string CannotSealReason(ISecretProtector secrets)
    {
        if (secrets is CompanyKeyring ring)
            return ring.State switch
            {
                CompanyKeyState.Unreadable =>
                    "The company secrets key on this register cannot be opened (the data came from another computer). "
                    + "Nothing was saved: restore the key from the backup before typing a tax ID, or clear it (Alt-L) "
                    + "to save the rest.",
                CompanyKeyState.CouldNotOpen =>
                    "The company secrets key on this register could not be opened just now. Nothing was saved: try "
                    + "again in a moment, or clear the tax ID (Alt-L) to save the rest. If it still says this, close "
                    + "the program and restart the computer.",
                _ => null,
            };

        // Reached only when the protector is not a CompanyKeyring; any other real protector is
        // taken as able to seal.
        bool none = secrets is null or NoSecretProtector;

        return none
            ? "This register has no company secrets key, so it cannot keep a tax ID safely. Nothing was saved: "
              + "clear the tax ID (Alt-L) to save the rest, or type it on a register that has the key."
            : null;
    }

    /// <summary>The form as given, made to carry the typed number sealed, its kind, and its last four. Refuses a number no
    /// rule accepts, and refuses to keep one the seal does not actually hold. A null <paramref name="into"/> is refused here,
    /// because there is no form to seal into.</summary>
    public static DealerTaxInfo Seal(DealerTaxInfo into, TaxIdKind kind, string typed, ISecretProtector secrets)
    {
        // The typed value is judged before the key, so a badly formed number is named even on a
        // register with no key.
        ArgumentNullException.ThrowIfNull(into);

        string refusal = Problem(kind, typed);

        if (refusal is not null)
            throw new TaxIdRefusedException(refusal);

        // No usable key: the number cannot be kept - say so, and say why.
        string noKey = CannotSealReason(secrets);

        if (noKey is not null)
            throw new TaxIdRefusedException(noKey);

        string digits = Digits(typed);
        // Only the digits are sealed, so "12-3456789" and "123456789" give the same plain text
        // before the cipher.
        string sealed_ = secrets.Protect(digits);

        // The seal failed (the protector handed the number back, or no real cipher came out): the number is refused
        // rather than kept unsealed.
        if (!LooksSealed(sealed_) || sealed_.Contains(digits, StringComparison.Ordinal))
            throw new TaxIdRefusedException(
                "The tax ID could not be sealed on this register, so it was not kept.");

        // The last four are taken from the digits, so the mask shows "6789" whatever dashes were
        // typed.
        return into with
        {
            TaxIdKind = kind,
            SealedTaxId = sealed_,
            TaxIdLastFour = digits[^4..],
        };
    }

    /// <summary>The dash-joined number. Null when the form holds no sealed number or kind, or when what opens is not nine
    /// digits - a blank beats a wrong number.</summary>
    public static string Open(DealerTaxInfo tax, ISecretProtector secrets)
    {
        // A null form returns null below, but a null protector throws here, because opening cannot
        // be tried without one.
        ArgumentNullException.ThrowIfNull(secrets);

        if (tax is not { SealedTaxId: { } sealedNumber, TaxIdKind: { } kind })
            return null;

        string digits = secrets.Unprotect(sealedNumber);

        // A wrong key or a damaged body that opens to anything but nine ASCII digits is shown as
        // no number, never as garbage.
        if (digits is not { Length: 9 } || !digits.All(char.IsAsciiDigit))
            return null;

        return Format(kind, digits);
    }

    /// <summary>True when the sealed number opens back to nine digits on this register.</summary>
    public static bool CanOpen(DealerTaxInfo tax, ISecretProtector secrets) => Open(tax, secrets) is not null;

    /// <summary>True when the stored text carries a sealed number rather than being empty, from an old install, or clear
    /// text. A seal whose decoded body is shorter than 37 bytes is NOT sealed: an envelope with no cipher in it counts as no
    /// number.</summary>
    public static bool LooksSealed(string stored)
    {
        // BodyStart runs before the null test, so it is handed a null stored value as it stands; a
        // negative result means the text has no recognised envelope.
        int body = CompanyKeyring.BodyStart(stored);

        if (stored is null || body < 0)
            return false;

        // A 256-byte buffer: a body that decodes to more than that makes TryFromBase64String fail,
        // which counts here as not sealed.
        Span<byte> decoded = stackalloc byte[256];

        // Example: a body that decodes to 36 bytes is refused, and 37 or more passes.
        return Convert.TryFromBase64String(stored[body..], decoded, out int written)
            && written >= 37;
    }
}

/// <summary>A tax ID the register refuses to keep, carrying the reason in words that name the form so the answer can stand
/// as the dialog's reason line.</summary>
public sealed class TaxIdRefusedException : Exception
{
    public TaxIdRefusedException(string message)
        : base(message)
    {
    }
}
