using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// Whether a form's next copy comes out as the original, a reprint, or a correction, judged
/// against the copies already printed for the same year and account.
/// </summary>
/// <param name="Issued">Every copy printed so far this year.</param>
/// <param name="Change">What has changed since the last of them.</param>
public sealed record Form1099Standing(IReadOnlyList<Form1099Issued> Issued, Form1099Change Change)
{
    /// <summary>The last copy printed this year, or null when none has been.</summary>
    public Form1099Issued? Last => Issued.Count is 0 ? null : Issued[^1];

    /// <summary>Whether the next copy comes out CORRECTED: a changed amount always, an unchanged
    /// reprint only when the copy it repeats was CORRECTED.</summary>
    public bool NextCorrected => Change is Form1099Change.Amount
            || Change is Form1099Change.Same && Last is { Corrected: true };

    /// <summary>What has been printed so far this year, for the message box.</summary>
    public string History => Issued.Count is 0
            ? "Not issued yet"
            : "Issued: " + string.Join("; ", Issued.Select(i => i.Said));

    /// <summary>This account's standing this year: the copies already printed for the vendor
    /// (by vendor id, or by dealer code) and what has changed since the last of them - the form,
    /// the legal name, the tax ID's kind and last four digits, or only the amount.</summary>
    public static Form1099Standing For(IEnumerable<Form1099Issued> issued, Year1099 year, Vendor1099 vendor)
    {
        // The year and vendor are checked up front because the filter below reads them for every
        // record.
        ArgumentNullException.ThrowIfNull(issued);
        ArgumentNullException.ThrowIfNull(year);
        ArgumentNullException.ThrowIfNull(vendor);

        // A copy belongs to the account when its vendor id matches the vendor's card or its code
        // matches the dealer code, so copies printed before the vendor had a card still count. A
        // vendor with no id matches by code alone. Order is kept as given, so the last match is
        // taken as the latest print.
        var copies = issued
            .Where(i => i.Year == year.Year
                && (vendor.VendorId is { } id && i.VendorId == id
                    || Dealer.CodeComparer.Equals(i.VendorCode, vendor.DealerCode)))
            .ToList();

        // With nothing printed there is no last copy to compare against, and the next print is the
        // plain original.
        if (copies.Count is 0)
        {
            return new(copies, Form1099Change.NotIssued);
        }

        // Only the latest copy is compared: an earlier correction already stands for everything
        // before it.
        var last = copies[^1];
        var statement = Form1099Statement.Of(year, vendor);

        // The legal name is compared trimmed and case-blind, so "Acme Co " against "ACME CO" is no
        // change. Any difference in form, name or tax ID outweighs an amount difference, because
        // that correction reprints the original as well.
        var change = last.Form == year.Form.Kind
                && string.Equals(last.LegalName.Trim(), statement.LegalName.Trim(), StringComparison.OrdinalIgnoreCase)
                && last.TinKind == statement.TinKind
                && last.TinLastFour == statement.TinLastFour
            ? last.Amount == statement.Amount ? Form1099Change.Same : Form1099Change.Amount
            : Form1099Change.NameTinOrForm;

        return new(copies, change);
    }

    /// <summary>The statements the next print draws on, in print order: the one copy a reprint
    /// or an amount correction prints, or a name, tax ID or form correction's two - the CORRECTED
    /// one repeating the original, then the new original. A first original is the statement
    /// as-is.</summary>
    public IReadOnlyList<Form1099Statement> Next(Year1099 year, Vendor1099 vendor, DateOnly today)
    {
        // The statement is rebuilt from today's figures, so a reprint carries the current data
        // even when only the CORRECTED flag is copied from the last issue.
        var current = Form1099Statement.Of(year, vendor);

        // Same and NameTinOrForm read Last, which For only leaves null with NotIssued, so the
        // null-forgiving reads hold only for standings built by For.
        return Change switch
        {
            Form1099Change.Same => [current with { Corrected = Last!.Corrected, CorrectedOn = Last.Corrected ? Last.On : null }],
            Form1099Change.Amount => [current with { Corrected = true, CorrectedOn = today }],
            Form1099Change.NameTinOrForm => [Form1099Statement.Repeating(Last!, today), current],
            _ => [current],
        };
    }

    /// <summary>The recipient copy the next print draws on - the last of <see cref="Next"/>'s
    /// one or two.</summary>
    public Form1099Statement Current(Year1099 year, Vendor1099 vendor)
        => Next(year, vendor, DateOnly.MinValue) is [.., { } last]
            ? last with { CorrectedOn = Change is Form1099Change.Same ? last.CorrectedOn : null }
            : throw new InvalidOperationException("Next's lists are never empty.");

    /// <summary>This account's standing, as the message box puts it.</summary>
    public string Said => Change switch
    {
        Form1099Change.NotIssued => "Not issued yet: the next copy is the original.",
        Form1099Change.Same => $"Issued {Last!.Said}, as today's figures: the next copy is a reprint of it{(Last.Corrected ? ", CORRECTED as it was" : string.Empty)}.",
        Form1099Change.Amount => $"Changed since issued on {Last!.On.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture)} (was {Money.Format(Last.Amount)}): the next copy is CORRECTED - the right amount, everything else as before (a Type 1 correction). File the correction with the IRS too.",
        _ => $"The name, tax ID or form changed since issued on {Last!.On.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture)}: the IRS's correction is two forms - a CORRECTED one repeating the original with 0.00, then a new original with the right details (a Type 2 correction). F7 prints both; file both with the IRS through your filing software.",
    };
}
