using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.Sales;

/// <summary>A vendor on the collective seller's register: one who sells his work through the mall, usually from a booth. The code is what his tags carry and what
/// the system keys his things by; the booth, the commission and the contact, business and tax details may all be left empty.</summary>
public sealed record Dealer(
    string Code,
    string Name,
    string? Booth = null,
    bool Active = true,
    decimal? CommissionPercent = null,
    // Where the vendor is mailed.
    string? AddressLine1 = null,
    string? AddressLine2 = null,
    string? City = null,
    string? State = null,
    string? Zip = null,
    // How the vendor is reached: the phone is a US one, the email any.
    string? Phone = null,
    string? Email = null,
    // Anything the collective seller's people need to know about this vendor.
    string? Notes = null,
    // The vendor's own business, where he has one (see DealerBusiness).
    DealerBusiness? Business = null,
    // What the collective seller keeps about the vendor for tax (see DealerTaxInfo).
    DealerTaxInfo? Tax = null)
{
    /// <summary>The vendor's own identity on the book, which stays with him where the code does not. Empty on saves that had none.</summary>
    public Guid Id { get; init; }

    /// <summary>What the collective seller's people asked of this vendor, if anything.</summary>
    public DealerOptions? Options { get; init; }

    /// <summary>Other spellings for typing this vendor (see <see cref="AliasList"/>).</summary>
    public AliasList? Aliases { get; init; }

    /// <summary>The longest a vendor code may be.</summary>
    public const int MaxCodeLength = 10;

    /// <summary>What is wrong with this vendor's commission, where it is not a percentage from 0 to 100 to two decimal places.</summary>
    public const string CommissionProblem = "Commission is a percent from 0 to 100, to two decimal places - or blank for the company's rate.";

    /// <summary>Whether two things are this vendor's by their code, ignoring case: the collective seller's people would rather type <c>bw17</c> or <c>BW17</c> and not think about it.</summary>
    public static readonly StringComparer CodeComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>The marks a phone number may have between its groups of digits, and around it: the ones anyone would write one with, from a plain space to brackets and a plus.</summary>
    private const string PhoneSeparators = " -.()+";

    /// <summary>Whether the given text names this vendor: empty text, the start of his code, or a part of his name, his business's name, his booth or one of his other spellings, ignoring case.</summary>
    public bool Matches(string? text)
    {
        string look = text?.Trim() ?? string.Empty;
        // Empty or blank text matches every vendor, so an empty search lists them all. The code
        // matches by prefix only, while the other fields match anywhere inside them.
        return look.Length == 0 || Code.StartsWith(look, StringComparison.OrdinalIgnoreCase) || Name.Contains(look, StringComparison.OrdinalIgnoreCase) || (Business?.Name?.Contains(look, StringComparison.OrdinalIgnoreCase) ?? false) || (Booth?.Contains(look, StringComparison.OrdinalIgnoreCase) ?? false) || (Aliases?.Contains(look) ?? false);
    }

    /// <summary>The vendors in the stored list that the given text names exactly, ignoring case: first those with it as their code, then those with it as one of their
    /// other spellings in code order, then the booth's renter where one is given - each vendor once.</summary>
    public static IReadOnlyList<Dealer> NamedExactly(IEnumerable<Dealer> dealers, string text, string? boothRenter = null)
    {
        ArgumentNullException.ThrowIfNull(dealers);
        string look = text?.Trim() ?? string.Empty;
        if (look.Length == 0)
        {
            return [];
        }

        // The input is copied once, because it is walked up to three times.
        List<Dealer> all = [.. dealers];
        // The order of the results is fixed: exact code matches first, then alias owners sorted by
        // code, then the booth renter. DistinctBy keeps the first sighting, so a vendor found by
        // code is not repeated lower down.
        return [.. all.Where(d => CodeComparer.Equals(d.Code, look))
            .Concat(all.Where(d => d.Aliases?.Has(look) ?? false).OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase))
            .Concat(boothRenter == null ? [] : all.Where(d => CodeComparer.Equals(d.Code, boothRenter)))
            .DistinctBy(d => NormaliseCode(d.Code))];
    }

    /// <summary>This vendor as an owner of other spellings: by id, and named by his code and his name.</summary>
    public AliasOwner AsAliasOwner() => new(Id, Code, NormaliseCode(Code ?? string.Empty) + " (" + Name + ")", Aliases);

    /// <summary>What is wrong with giving this vendor its other spellings among the given stored vendors, if anything (see <see cref="AliasList.Clash"/>).</summary>
    public string? AliasProblem(IEnumerable<Dealer> stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        List<Dealer> all = [.. stored];
        // A vendor with an empty Id is treated as new. It has no stored self, and every stored
        // vendor counts as another owner, even one whose Id is also empty.
        Dealer? own = all.FirstOrDefault(d => d.Id == Id && Id != Guid.Empty);
        // own == null tells Clash whether this vendor is new rather than one already on the book.
        return AliasList.Clash(AsAliasOwner(), own?.Aliases, own == null, all.Where(d => d.Id != Id || Id == Guid.Empty).Select(d => d.AsAliasOwner()), "vendor");
    }

    /// <summary>A vendor code trimmed and in upper case, so this one's things sell the same whether his code is typed as <c>bw17</c> or as <c>BW17</c>.</summary>
    public static string NormaliseCode(string code) => code.Trim().ToUpperInvariant();

    /// <summary>This vendor as the collective seller keeps it: the code normalised, everything else trimmed, blank text left out and the state in upper case.</summary>
    public Dealer Normalised() => this with
    {
        Code = NormaliseCode(Code ?? string.Empty),
        Name = (Name ?? string.Empty).Trim(),
        Booth = Clean(Booth),
        AddressLine1 = Clean(AddressLine1),
        AddressLine2 = Clean(AddressLine2),
        City = Clean(City),
        State = Clean(State)?.ToUpperInvariant(),
        Zip = Clean(Zip),
        Phone = Clean(Phone),
        Email = Clean(Email),
        Notes = Clean(Notes),
        Business = Business?.Normalised(),
        Tax = Tax?.Normalised(),
        Options = Options?.Normalised(),
        Aliases = AliasList.Of(Aliases?.Names, NormaliseCode(Code ?? string.Empty), (Name ?? string.Empty).Trim()),
    };

    /// <summary>What is wrong with this vendor, if anything - first of all for the code itself, then for the name, commission and the rest.</summary>
    /// <returns>An explanation in the collective seller's words; or none when the vendor is fit to keep.</returns>
    public string? Problem() => Check(onTheForm: false);

    /// <summary>What is wrong with this vendor for the form the till shows one on - on top of <see cref="Problem"/>: no card number in any field, a phone number
    /// given, and the phones in US format.</summary>
    public string? ProblemOnTheForm() => Check(onTheForm: true);

    private string? Check(bool onTheForm)
    {
        // Every check runs on the normalised copy, so padding and case never fail a vendor on
        // their own. A code typed " bw17 " is checked as BW17.
        Dealer kept = Normalised();
        if (kept.Code.Length == 0)
        {
            return "Type the vendor's code - the one on their tags.";
        }

        // The length is measured after trimming, and only ASCII letters and digits pass, so
        // accented letters and dashes are refused.
        if (kept.Code.Length > MaxCodeLength || !kept.Code.All(char.IsAsciiLetterOrDigit))
        {
            return $"A vendor code is letters and digits only, at most {MaxCodeLength} (\"{kept.Code}\" is not).";
        }

        if (kept.Name.Length == 0)
        {
            return "Type the vendor's name.";
        }

        // Text fields are screened for card numbers before the phone checks. So a card number
        // typed into the phone field is reported as a card number, not as a bad phone.
        if (onTheForm && JalmeTia.Core.Payments.CardNumberFilter.RefusalFor([kept.Code, kept.Name, kept.Booth, kept.AddressLine1, kept.AddressLine2, kept.City, kept.State, kept.Zip, kept.Phone, kept.Email, kept.Notes, kept.Aliases?.Text, kept.Business?.Name, kept.Business?.AddressLine1, kept.Business?.AddressLine2, kept.Business?.City, kept.Business?.State, kept.Business?.Zip, kept.Business?.OtherPhone, kept.Business?.Website, kept.Tax?.LegalName, kept.Tax?.OtherClassification, kept.Tax?.SalesTaxLicense, kept.Tax?.ExemptReason]) is { } refusal)
        {
            return refusal;
        }

        // On the form a phone is required. Normalised has already turned a blank one into null, so
        // whitespace alone counts as missing.
        if (onTheForm && kept.Phone == null)
        {
            return "Type the vendor's phone number, with the area code (717-555-0142).";
        }

        if (onTheForm && PhoneProblem(kept.Phone) is { } phoneProblem)
        {
            return phoneProblem;
        }

        // A null commission is never checked, and it stands for the company's rate.
        if (kept.CommissionPercent is { } commission && !CommissionRule.IsRate(commission))
        {
            return CommissionProblem;
        }

        if (kept.State is { } state && !IsState(state))
        {
            return "Type the state as its two letters, as the post office writes it (PA).";
        }

        if (kept.Zip is { } zip && !IsZip(zip))
        {
            return "A ZIP code is five digits, or five, a dash and four (12345-6789).";
        }

        if (kept.Email is { } email && !LooksLikeEmail(email))
        {
            return "That email address does not look complete (name@example.com).";
        }

        if (kept.Aliases?.Problem() is { } aliasTrouble)
        {
            return aliasTrouble;
        }

        if (kept.Business?.Problem() is { } businessTrouble)
        {
            return businessTrouble;
        }

        // The business's other phone is optional, because PhoneProblem returns nothing for blank
        // text. Its message gets a prefix, and its first letter is lowered to fit after it.
        if (onTheForm && PhoneProblem(kept.Business?.OtherPhone) is { } otherTrouble)
        {
            // PhoneProblem never returns an empty string, so indexing the first character here is
            // sound.
            return "The other phone: " + char.ToLowerInvariant(otherTrouble[0]) + otherTrouble[1..];
        }

        return kept.Tax?.Problem();
    }

    /// <summary>This vendor without its identity and with the tax details' sealed text left out (see <see cref="DealerTaxInfo.WithoutSealedText"/>), so two writings
    /// of the same vendor compare equal.</summary>
    public Dealer ForComparison() => this with { Id = Guid.Empty, Tax = Tax?.WithoutSealedText() };

    /// <summary>Can this string be a US phone number: exactly ten digits, with a plus, a space, a dash, a dot or brackets allowed around them?</summary>
    public static bool IsUsPhone(string? text)
    {
        string? digits = PhoneDigits(text);
        return digits != null;
    }

    /// <summary>A US phone number written as its ten digits with dashes between the groups, without the country code - or none where it is not one.</summary>
    public static string? FormatPhone(string? text)
    {
        string? digits = PhoneDigits(text);
        return digits == null ? null : $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
    }

    /// <summary>What is wrong with this as a US phone number - or none, where it is empty or is one already.</summary>
    public static string? PhoneProblem(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || IsUsPhone(text))
        {
            return null;
        }

        string digits = new(text.Where(char.IsAsciiDigit).ToArray());
        // The wrong-area-code message is given only when the digits are a full ten, or eleven with
        // a leading 1, and every other mark is an allowed separator. Anything else falls through
        // to the general message.
        if ((digits.Length == 11 && digits[0] == '1' ? digits[1..] : digits).Length == 10 && text.All(c => char.IsAsciiDigit(c) || PhoneSeparators.Contains(c)))
        {
            return "That is not a US phone number: the area code and the three digits after it never start with 0 or 1.";
        }

        return "A phone number is 10 digits with the area code, like 717-555-0142 (spaces, dashes and brackets are fine).";
    }

    /// <summary>The ten digits of this US phone number, without the country code - or none, where it has other marks, another length, or an area code or exchange starting with 0 or 1.</summary>
    private static string? PhoneDigits(string? text)
    {
        // Any character outside the digits and PhoneSeparators refuses the whole number. Letters
        // and extensions like "x12" are never parsed.
        if (string.IsNullOrWhiteSpace(text) || !text.All(c => char.IsAsciiDigit(c) || PhoneSeparators.Contains(c)))
        {
            return null;
        }

        string digits = new(text.Where(char.IsAsciiDigit).ToArray());
        // An eleven-digit number that starts with 1 is taken as the country code and dropped, so
        // "+1 (717) 555-0142" gives 7175550142. An eleven-digit number starting with any other
        // digit stays eleven and is refused.
        if (digits.Length == 11 && digits[0] == '1')
        {
            digits = digits[1..];
        }

        // Both the area code (digit 0) and the exchange (digit 3) must start with 2 to 9. So
        // 717-155-0142 is refused, while 717-555-0142 passes.
        return digits.Length != 10 || digits[0] < '2' || digits[3] < '2' ? null : digits;
    }

    /// <summary>Can this stand as a US ZIP code, plain or with its four extra digits after a dash?</summary>
    internal static bool IsZip(string zip)
    {
        // Only the 5-digit and the 5+4 forms with a dash at index 5 are accepted. For example,
        // "12345-6789" has length 10.
        return zip.Length switch
        {
            5 => zip.All(char.IsAsciiDigit),
            10 => zip[5] == '-' && zip.Remove(5, 1).All(char.IsAsciiDigit),
            _ => false,
        };
    }

    /// <summary>Is this text cut for a state: two letters, the post office's way?</summary>
    internal static bool IsState(string state)
    {
        // This checks the shape only; any two ASCII letters pass.
        return state.Length == 2 && state.All(char.IsAsciiLetter);
    }

    /// <summary>Does this look like a whole email address: one @ with something before it, a dot in the domain, no spaces and no dot at the end?</summary>
    private static bool LooksLikeEmail(string email)
    {
        int at = email.IndexOf('@', StringComparison.Ordinal);
        return at > 0 && at == email.LastIndexOf('@') && !email.Contains(' ', StringComparison.Ordinal) && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.');
    }

    /// <summary>The text trimmed, or none where it is blank.</summary>
    internal static string? Clean(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>True when any of the address, phone, email or notes is filled in.</summary>
    public bool HasContactDetails => new[] { AddressLine1, AddressLine2, City, State, Zip, Phone, Email, Notes }.Any(f => !string.IsNullOrWhiteSpace(f));

    /// <summary>The mailing lines: "name, address, address, city/state/zip" — one each for those there are, in that order, nothing where a line or a part has nothing in it. Empty when there is no address line.</summary>
    public IReadOnlyList<string> MailingLines
    {
        get
        {
            // Without either address line there is nothing to mail, even if the city, state or ZIP
            // are filled.
            if (string.IsNullOrWhiteSpace(AddressLine1) && string.IsNullOrWhiteSpace(AddressLine2))
            {
                return [];
            }

            // The comma goes after the city only when a state follows. For example, "Lancaster, PA
            // 17601", or "Lancaster 17601" when there is no state.
            string last = string.Join(" ", new[] { string.IsNullOrWhiteSpace(City) ? null : City.Trim() + (string.IsNullOrWhiteSpace(State) ? string.Empty : ","), State?.Trim(), Zip?.Trim() }.Where(p => !string.IsNullOrEmpty(p)));
            // Blank lines are dropped, so a missing second address line leaves no gap.
            return [.. new[] { Name, AddressLine1, AddressLine2, last }.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!.Trim())];
        }
    }
}
