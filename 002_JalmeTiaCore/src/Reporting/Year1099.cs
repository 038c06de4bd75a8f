using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A year of money the mall paid its vendors: the input to the 1099 report.
/// </summary>
/// <remarks>
/// A vendor is in scope when money reached them in the year: their
/// settlement checks (SettlementPayout lines) and their advance checks
/// (Advance lines), by the posting's date. A vendor paid nothing in the
/// year is not on this worksheet.
/// </remarks>
public sealed record Year1099(int Year, decimal Threshold, IReadOnlyList<Vendor1099> Vendors)
{
    /// <returns>True when this payee gets a form: not exempt, and paid at least <see cref="Threshold"/>.</returns>
    public bool Files(Vendor1099 vendor)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        // The threshold counts as reached when met exactly, and exempt vendors never file whatever
        // they were paid.
        return !vendor.Exempt && vendor.Paid >= Threshold;
    }

    /// <summary>The form filed for the year, as set up by <see cref="For"/>.</summary>
    public Form1099Form Form { get; init; } = Form1099Form.Nec;

    /// <summary>The form's name for prose: 'a {FormName} is due'.</summary>
    public string FormName => Form.Name;

    /// <summary>Where the amount is entered on the form.</summary>
    public string Box => Form.Box;

    /// <summary>The paper: only those over the line and not marked exempt, in the order of <see cref="Vendors"/>.</summary>
    public IReadOnlyList<Vendor1099> ToFile => Vendors.Where(Files).ToList().AsReadOnly();

    /// <summary>
    /// Those a form is due for who have no tax ID on file: the W-9s to chase.
    /// </summary>
    public IReadOnlyList<Vendor1099> MissingTin => ToFile
        .Where(v => v.Tax?.HasTaxId != true)
        .ToList()
        .AsReadOnly();

    public decimal TotalToFile => ToFile.Sum(v => v.Paid);

    /// <summary>
    /// What the worksheet says next to a vendor.
    /// </summary>
    public string Status(Vendor1099 vendor)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        // Exempt is checked before the threshold, so an exempt vendor under the threshold shows
        // EXEMPT and not "under".
        if (vendor.Exempt)
        {
            string? reason = vendor.Tax?.ExemptReason;
            return "EXEMPT" + (reason is { Length: > 0 } ? ": " + reason : string.Empty);
        }
        return Files(vendor)
            ? vendor.Tax?.HasTaxId == true ? "1099" : "1099 - NO TAX ID ON FILE"
            : "under " + Money.Format(Threshold);
    }

    /// <summary>
    /// Reads the year out of the dealer ledger.
    /// </summary>
    public static Year1099 For(int year, IEnumerable<AccountPosting> postings, IEnumerable<Dealer> dealers, Form1099Settings settings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(dealers);
        ArgumentNullException.ThrowIfNull(settings);

        // `dealers` may carry a duplicate code: the first record wins
        // rather than throwing.
        Dictionary<string, Dealer> byCode = new(Dealer.CodeComparer);
        foreach (Dealer d in dealers) byCode.TryAdd(d.Code, d);

        // Settlement plus advance, per payee, by the posting's date.
        SortedDictionary<string, (decimal Checks, decimal Advances)> paid = new(StringComparer.Ordinal);
        // Effective postings only, and the year is taken from the posting's own date as stored; a
        // posting near midnight on 31 December falls by that date.
        foreach (AccountPosting posting in DealerLedger.Effective(postings).Where(p => p.On.Year == year))
        {
            // Normalised codes are the keys, so postings written under different spellings of a
            // code add up to one vendor; byCode uses the dealer comparer to find them.
            string code = Dealer.NormaliseCode(posting.DealerCode);
            (decimal settlement, decimal advance) = paid.GetValueOrDefault(code);
            settlement += posting.Lines.Where(l => l.Kind == AccountLineKind.SettlementPayout).Sum(l => l.Amount);
            advance += posting.Lines.Where(l => l.Kind == AccountLineKind.Advance).Sum(l => l.Amount);
            // Nothing is stored until a posting brings a nonzero amount; once stored, the entry is
            // always updated, so amounts that cancel each other still stay in place until filtered
            // below.
            if (settlement != 0 || advance != 0 || paid.ContainsKey(code)) paid[code] = (settlement, advance);
        }

        List<Vendor1099> vendors = [];
        // Vendors whose checks and advances are both zero are dropped, so one paid and then fully
        // reversed is not on the worksheet; SortedDictionary with ordinal order lists vendors by
        // code.
        foreach ((string code, (decimal checks, decimal advances)) in paid.Where(kv => kv.Value.Checks != 0 || kv.Value.Advances != 0))
        {
            Dealer? dealer = byCode.GetValueOrDefault(code);
            // A code with no dealer record still gets a row, with this placeholder name, no tax
            // record and no address, so it shows as missing a tax ID when a form is due.
            string name = dealer?.Name ?? "(not on file)";
            string legal = dealer?.Tax?.LegalName ?? name;
            string? doingBusinessAs = dealer?.Business?.Name;
            vendors.Add(new Vendor1099(code, name, legal, dealer?.Tax,
                dealer is { } found ? [.. found.MailingLines.Skip(1)] : [],
                checks, advances)
            {
                // An empty Guid is treated the same as having no id.
                VendorId = dealer is { Id: { } id } && id != Guid.Empty ? id : null,
                // Filed under the legal name: the trade name rides second.
                // When there is no separate trade name, the vendor's own name
                // is the second name, unless it matches the legal one.
                SecondName = doingBusinessAs is { Length: > 0 } dba && !string.Equals(dba, legal, StringComparison.OrdinalIgnoreCase)
                    ? dba
                    : string.Equals(name, legal, StringComparison.OrdinalIgnoreCase) ? null : name,
            });
        }

        return new Year1099(year, settings.ThresholdFor(year), vendors) { Form = Form1099Form.Of(settings.Form, year), };
    }
}
