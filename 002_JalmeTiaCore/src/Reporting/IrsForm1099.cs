using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One IRS box on the 1099-NEC or 1099-MISC recipient statement, classified by how
/// its amount is printed. Immutable.
/// </summary>
/// <param name="Number">The IRS box number, exactly as the form prints it.</param>
/// <param name="Title">The IRS label for the box.</param>
/// <param name="Kind">How the amount is printed on the form.</param>
public sealed record Form1099Box(string Number, string Title, Form1099BoxKind Kind)
{
    /// <summary>
    /// Shared by NEC box 2 and MISC box 7 so the two forms always print the same wording for the
    /// direct-sales check-off.
    /// </summary>
    private const string DirectSales =
        "Payer made direct sales totaling $5,000 or more of consumer products to recipient for resale";

    /// <summary>True only for box 4, federal income tax withheld.</summary>
    public bool IsWithheld => Number == "4";

    /// <summary>
    /// The IRS box list for a family and tax year, in exact form order.
    /// </summary>
    /// <param name="kind">Which form is being produced. Any family other than the 1099-NEC gets the 1099-MISC boxes.</param>
    /// <param name="year">
    /// The tax year. From 2026 the 1099-NEC splits Box 1 into <c>"1a"</c> to
    /// <c>"1d"</c> for nonemployee compensation, tips and overtime, and the
    /// 1099-MISC adds boxes <c>"13a"</c>, <c>"13b"</c> and <c>"14"</c> with the
    /// FATCA check-off left unnumbered; before 2026 that check-off is box
    /// <c>"13"</c>.
    /// </param>
    /// <returns>The boxes in printed order. Never empty.</returns>
    public static IReadOnlyList<Form1099Box> For(Form1099Kind kind, int year)
    {
        // Only the tax year picks the layout: any year from 2026 onward gets the split boxes,
        // every earlier year the single-box layout.
        var from2026 = year >= 2026;
        switch (kind)
        {
            case Form1099Kind.Nec:
                // The cast on the second list gives the conditional a common type; both branches
                // are collection expressions and need a target type to unify.
                return from2026
                    ?
                    [
                        new("1a", "Nonemployee compensation", Form1099BoxKind.Money),
                        new("1b", "Cash tips", Form1099BoxKind.Money),
                        new("1c", "TTOC", Form1099BoxKind.Text),
                        new("1d", "Overtime compensation", Form1099BoxKind.Money),
                        new("2", DirectSales, Form1099BoxKind.Check),
                        new("3", "Excess golden parachute payments", Form1099BoxKind.Money),
                        new("4", "Federal income tax withheld", Form1099BoxKind.Money),
                        new("5", "State tax withheld", Form1099BoxKind.Money),
                        new("6", "State/Payer's state no.", Form1099BoxKind.Text),
                        new("7", "State income", Form1099BoxKind.Money),
                    ]
                    : (IReadOnlyList<Form1099Box>)
                    [
                        new("1", "Nonemployee compensation", Form1099BoxKind.Money),
                        new("2", DirectSales, Form1099BoxKind.Check),
                        new("3", "Excess golden parachute payments", Form1099BoxKind.Money),
                        new("4", "Federal income tax withheld", Form1099BoxKind.Money),
                        new("5", "State tax withheld", Form1099BoxKind.Money),
                        new("6", "State/Payer's state no.", Form1099BoxKind.Text),
                        new("7", "State income", Form1099BoxKind.Money),
                    ];
            case Form1099Kind.Misc:
            // Any family other than Nec falls through to the 1099-MISC list, so a new Form1099Kind
            // value prints MISC boxes unless it gets its own case.
            default:
            {
                var rows = new List<Form1099Box>
                {
                    new("1", "Rents", Form1099BoxKind.Money),
                    new("2", "Royalties", Form1099BoxKind.Money),
                    new("3", "Other income", Form1099BoxKind.Money),
                    new("4", "Federal income tax withheld", Form1099BoxKind.Money),
                    new("5", "Fishing boat proceeds", Form1099BoxKind.Money),
                    new("6", "Medical and health care payments", Form1099BoxKind.Money),
                    new("7", DirectSales, Form1099BoxKind.Check),
                    new("8", "Substitute payments in lieu of dividends or interest", Form1099BoxKind.Money),
                    new("9", "Crop insurance proceeds", Form1099BoxKind.Money),
                    new("10", "Gross proceeds paid to an attorney", Form1099BoxKind.Money),
                    new("11", "Fish purchased for resale", Form1099BoxKind.Money),
                    new("12", "Section 409A deferrals", Form1099BoxKind.Money),
                };
                // The 2026 block sits between box 12 and box 15, so inserting it here keeps
                // printed order; before 2026 only box 13 fills that slot and box 14 is absent.
                rows.AddRange(from2026
                    ?
                    [
                        new Form1099Box("13a", "Cash tips", Form1099BoxKind.Money),
                        new Form1099Box("13b", "TTOC", Form1099BoxKind.Text),
                        new Form1099Box("14", "Overtime compensation", Form1099BoxKind.Money),
                        new Form1099Box(string.Empty, "FATCA filing requirement", Form1099BoxKind.Check),
                    ]
                    :
                    [
                        new Form1099Box("13", "FATCA filing requirement", Form1099BoxKind.Check),
                    ]);
                rows.Add(new Form1099Box("15", "Nonqualified deferred compensation", Form1099BoxKind.Money));
                rows.Add(new Form1099Box("16", "State tax withheld", Form1099BoxKind.Money));
                rows.Add(new Form1099Box("17", "State/Payer's state no.", Form1099BoxKind.Text));
                rows.Add(new Form1099Box("18", "State income", Form1099BoxKind.Money));
                // AsReadOnly wraps the list so callers cannot add or reorder boxes after the order
                // is fixed.
                return rows.AsReadOnly();
            }
        }
    }
}

/// <summary>
/// Who issues the form: the merchant center's legal business name and business
/// address, with the company TIN and phone that the tax setup supplied. Immutable.
/// </summary>
/// <param name="Name">Payer legal name — <see cref="JalmeTia.Core.Store.StoreSettings.StoreName"/>.</param>
/// <param name="Address">
/// The payer's own address as its own label lines
/// (<see cref="JalmeTia.Core.Store.StoreSettings.AddressLines"/>).
/// </param>
/// <param name="Tin">The payer's TIN as the tax setup holds it.</param>
/// <param name="Phone">Payer business number, or null when none was given.</param>
public sealed record Form1099Payer(
    string Name,
    IReadOnlyList<string> Address,
    string Tin,
    string? Phone)
{
    /// <summary>The business that pays, from <see cref="StoreSettings"/>.</summary>
    /// <param name="store">Merchant-center settings; its <c>DealerAccounts</c> tax setup supplies the company TIN and phone. <c>AddressLines</c> supplies the address.</param>
    /// <exception cref="ArgumentNullException"><paramref name="store"/> is null.</exception>
    public static Form1099Payer Of(StoreSettings store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The TIN and phone come from the dealer-accounts tax setup, while name and address come
        // from the store settings themselves.
        var tax = store.DealerAccounts.Form1099;
        return new Form1099Payer(
            Name: store.StoreName,
            Address: store.AddressLines,
            Tin: tax.PayerTin,
            Phone: tax.Phone);
    }
}

/// <summary>
/// One recipient statement, frozen: the vendor as identified and the year as
/// paid, both taken as values so a later merchant-center or vendor edit cannot
/// rewrite a statement already built.
/// </summary>
/// <remarks>
/// A corrected printing is flagged in <see cref="Corrected"/> with its date in
/// <see cref="CorrectedOn"/>.
/// </remarks>
public sealed record Form1099Statement(
    int Year,
    Form1099Form Form,
    string Account,
    string LegalName,
    string? SecondName,
    IReadOnlyList<string> Address,
    TaxIdKind? TinKind,
    string? TinLastFour,
    decimal Amount)
{
    /// <summary>True on a reissued copy of a statement; <see cref="CorrectedOn"/> is its date.</summary>
    public bool Corrected { get; init; }

    /// <summary>The date of this printing, when <see cref="Corrected"/>.</summary>
    public DateOnly? CorrectedOn { get; init; }

    /// <summary>The masked taxpayer number, ready to print; null when none is on file.</summary>
    public string? MaskedTin =>
        TinKind is { } kind && TinLastFour is { } last4
            ? TaxId.Mask(kind, last4)
            : null;

    /// <summary>Freezes one year's vendor-as-identified for printing.</summary>
    /// <param name="year">The year, carrying the form family.</param>
    /// <param name="vendor">The vendor's row for the year.</param>
    /// <exception cref="ArgumentNullException"><paramref name="year"/> or <paramref name="vendor"/> is null.</exception>
    public static Form1099Statement Of(Year1099 year, Vendor1099 vendor)
    {
        ArgumentNullException.ThrowIfNull(year);
        ArgumentNullException.ThrowIfNull(vendor);

        // A vendor with no tax record carries no TIN, so its statement prints the
        // name and address with the taxpayer-number box blank.
        var tax = vendor.Tax;
        // A null tax record and one without a tax ID both give hasTin false, so kind and last four
        // are either both set or both null, which MaskedTin relies on.
        var hasTin = tax?.HasTaxId ?? false;
        return new Form1099Statement(
            Year: year.Year,
            Form: year.Form,
            Account: vendor.DealerCode,
            LegalName: vendor.LegalName,
            SecondName: vendor.SecondName,
            Address: vendor.Address,
            TinKind: hasTin ? tax!.TaxIdKind : null,
            TinLastFour: hasTin ? tax!.TaxIdLastFour : null,
            Amount: vendor.Paid);
    }

    /// <summary>
    /// A repeating copy of <paramref name="original"/>, on the identity it froze:
    /// the same vendor, year and form, with a zero amount, marked
    /// <see cref="Corrected"/> and dated in <see cref="CorrectedOn"/>.
    /// </summary>
    /// <param name="original">The issued statement being reissued; its frozen identity is kept verbatim.</param>
    /// <param name="on">The date the repeating copy is issued.</param>
    /// <exception cref="ArgumentNullException"><paramref name="original"/> is null.</exception>
    public static Form1099Statement Repeating(Form1099Issued original, DateOnly on)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Only the amount and correction fields differ from the original; the identity comes from
        // the issued record, not the current vendor row, so edits since issue do not reach the
        // reissued copy.
        return new Form1099Statement(
            Year: original.Year,
            Form: Form1099Form.Of(original.Form, original.Year),
            Account: original.VendorCode,
            LegalName: original.LegalName,
            SecondName: original.SecondName,
            Address: original.Address,
            TinKind: original.TinKind,
            TinLastFour: original.TinLastFour,
            Amount: 0m)
        {
            Corrected = true,
            CorrectedOn = on,
        };
    }
}
