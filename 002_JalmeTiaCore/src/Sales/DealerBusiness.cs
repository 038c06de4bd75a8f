namespace JalmeTia.Core.Sales;

/// <summary>
/// Where a dealer does business: the business side of a <see cref="Dealer"/>, with its own name,
/// address and contact details. These are kept here when they differ from the dealer's own.
/// </summary>
/// <param name="Name">The business's name as it is filed with the IRS, to the letter. Null when
/// its name is the dealer's own.</param>
/// <param name="AddressLine1">Street and number.</param>
/// <param name="AddressLine2">The second line: an apartment, a floor, a care-of.</param>
/// <param name="City">The business's city.</param>
/// <param name="State">The U.S. state or territory, by its two-letter postal abbreviation.</param>
/// <param name="Zip">The ZIP code as it is printed: five digits, or five, a dash and four.</param>
/// <param name="OtherPhone">Another number (a fax).</param>
/// <param name="Website">Their website, if any.</param>
public sealed record DealerBusiness(
    string? Name = null,
    string? AddressLine1 = null,
    string? AddressLine2 = null,
    string? City = null,
    string? State = null,
    string? Zip = null,
    string? OtherPhone = null,
    string? Website = null)
{
    /// <summary>Whether anything is recorded about the business, after trimming.</summary>
    public bool IsEmpty =>
        new[] { Name, AddressLine1, AddressLine2, City, State, Zip, OtherPhone, Website }
            .All(string.IsNullOrWhiteSpace);

    /// <summary>The record tidied: text trimmed and blanks dropped, the state upper-cased. Null
    /// when nothing is recorded.</summary>
    public DealerBusiness? Normalised()
    {
        // Built fresh rather than with "with", so every field passes through Clean; a field added
        // later must be listed here or it is lost.
        var cleaned = new DealerBusiness(
            Name: Dealer.Clean(Name),
            AddressLine1: Dealer.Clean(AddressLine1),
            AddressLine2: Dealer.Clean(AddressLine2),
            City: Dealer.Clean(City),
            // A state goes out as its letters. Whoever typed "pennsylvania" is right about which
            // one, but the import would have to decide, and a field the next program reads is not
            // the place for that.
            State: Dealer.Clean(State)?.ToUpperInvariant(),
            Zip: Dealer.Clean(Zip),
            OtherPhone: Dealer.Clean(OtherPhone),
            Website: Dealer.Clean(Website));
        // A business with only whitespace in every field comes back as null, so callers treat
        // "typed blanks" and "never entered" the same.
        return cleaned.IsEmpty ? null : cleaned;
    }

    /// <summary>What is wrong with the state or the ZIP code, or null when nothing is.</summary>
    /// <remarks>These are the same two checks as for a dealer's own address.</remarks>
    public string? Problem()
    {
        // Trimmed before checking, so "pa " passes here even though only Normalised upper-cases
        // it; the check must accept what Normalised will produce.
        if (State is { } state && !Dealer.IsState(state.Trim()))
        {
            return "Type the business address's state as its two letters, as the post office " +
                   "writes it (PA).";
        }

        // A null ZIP is allowed; only a ZIP that is present and malformed is reported.
        if (Zip is { } zip && !Dealer.IsZip(zip.Trim()))
        {
            return "The business address's ZIP code is five digits, or five, a dash and four " +
                   "(12345-6789).";
        }

        return null;
    }

    /// <summary>The business's mailing lines without the name line, laid out as a dealer's own
    /// address would be.</summary>
    public IReadOnlyList<string> AddressLines
    {
        get
        {
            // A throwaway Dealer is built only to reuse its address layout; the customer number
            // and the "x" fallback name are placeholders that exist to fill the first mailing
            // line, which is then dropped.
            var lines = new Dealer(
                Code: "X",
                Name: Name ?? "x",
                Booth: null,
                Active: true,
                CommissionPercent: null,
                AddressLine1: AddressLine1,
                AddressLine2: AddressLine2,
                City: City,
                State: State,
                Zip: Zip).MailingLines;
            // The first mailing line is the name line, so skipping one leaves only the address;
            // this holds as long as MailingLines puts the name first.
            return lines.Skip(1).ToList();
        }
    }
}
