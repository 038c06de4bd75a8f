using System.Globalization;
using System.Linq;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// The 1099 worksheet, on paper, and the filing file (F6/F7).
/// </summary>
/// <remarks>
/// <para>
/// The worksheet lists what each vendor was paid in the year, whether they
/// have a W-9 and tax ID on file, and whether a 1099 is due.
/// </para>
/// <para>
/// This is a worksheet, not the IRS form; it runs on the receipt printer.
/// <see cref="Csv"/> is the file a filing service, an accounting package or
/// the filer's own software imports (F6 then F7).
/// </para>
/// </remarks>
public static class Form1099Reports
{
    /// <summary>
    /// Every worksheet row and rule is this wide; Row's columns add up to 73 characters before the
    /// status, so a status of up to 19 characters fits on one line.
    /// </summary>
    public const int Width = 92;

    public static ReportDocument List(
        Year1099 year, string storeName, IReadOnlyList<string> storeAddress,
        string? payerTin, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(year);
        ArgumentNullException.ThrowIfNull(storeAddress);

        string span = year.Year.ToString(CultureInfo.InvariantCulture);
        List<string> lines =
        [
            storeName,
            $"{year.FormName} figures for {span} - {year.Box} - WORKSHEET, NOT FOR FILING",
            $"Payer's federal tax ID: {payerTin ?? "not set (Settings > Vendor accounts)"}. " +
                $"Threshold: {Money.Format(year.Threshold)} or more.",
            "Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + stationName,
            "",
        ];
        // The number of lines before the column header, recorded so the document knows where the
        // table starts; work it out before the header row is added.
        int header = lines.Count;
        lines.Add(Row("Vendor", "Name for tax", "Tax ID", "W-9", "Paid " + span, "1099?"));
        lines.Add(new string('-', Width));
        foreach (Vendor1099 v in year.Vendors)
        {
            lines.Add(Row(
                v.DealerCode, v.LegalName, v.MaskedTin ?? "none",
                v.Tax?.W9Received?.ToString("M/d/yy", CultureInfo.InvariantCulture) ?? "-",
                Money.Format(v.Paid), year.Status(v)));
        }
        // An empty year still prints the header, the rules and zero totals, with this line in
        // place of the rows.
        if (year.Vendors.Count == 0) lines.Add("  No vendor was paid in " + span + ".");

        lines.Add(new string('-', Width));
        // Two totals: the forms due (exempt vendors and those under the threshold left out) and
        // everything paid, so the gap between them shows what is not being filed.
        lines.Add(string.Create(CultureInfo.InvariantCulture,
            $"1099s to file: {year.ToFile.Count}, together {Money.Format(year.TotalToFile)}. " +
            $"Vendors paid: {year.Vendors.Count}, together {Money.Format(year.Vendors.Sum(v => v.Paid))}."));
        if (year.MissingTin.Count > 0)
        {
            lines.Add("No tax ID on file for " + string.Join(", ", year.MissingTin.Select(v => v.DealerCode)) +
                      ": get their W-9 before filing.");
        }
        lines.Add("Paid: settlement checks and advance checks written in the year. A WORKSHEET, not an IRS form: file through your");
        lines.Add("filing software (the CSV) or on the official forms; the vendors' copies are F6 then F7.");
        return new ReportDocument(year.FormName + " figures " + span, lines) { TableHeaderLine = header };
    }

    /// <summary>What a vendor was paid, and whether that is over the line: a receipt to answer 'why no 1099' calls with.</summary>
    public static IReadOnlyList<string> Record(Year1099 year, Vendor1099 vendor)
    {
        ArgumentNullException.ThrowIfNull(year);
        ArgumentNullException.ThrowIfNull(vendor);

        string span = year.Year.ToString(CultureInfo.InvariantCulture);
        string paid = $"Paid in {span}: settlement checks {Money.Format(vendor.Checks)}, advance checks {Money.Format(vendor.Advances)}.";
        string w9 = vendor.Tax?.W9Received is { } received
            ? " W-9 received " + received.ToString("M/d/yyyy", CultureInfo.InvariantCulture) + "."
            : " No W-9 date on file.";
        string status = year.Status(vendor);
        // The branches follow the exact strings built by Year1099.Status; if a status text changes
        // there, this switch drops to the under-threshold sentence.
        string why = status switch
        {
            "1099" => "A " + year.FormName + " is filed for this amount.",
            _ when status.StartsWith("1099 -", StringComparison.Ordinal) => "A " + year.FormName + " is due, but no tax ID is on file: get their W-9.",
            _ when status.StartsWith("EXEMPT", StringComparison.Ordinal) => "Marked exempt from 1099s on the vendor's record: no form is filed.",
            _ => "Under the " + Money.Format(year.Threshold) + " threshold: no form is filed.",
        };
        // The summary line and the status line, in that order; the payment breakdown and the W-9
        // date share the first line.
        return [paid + w9, why];
    }

    /// <summary>
    /// The filing file (F6): one row per vendor to file, with the tax year,
    /// payer TIN and form's short name on every row. The amount is in dollars.
    /// </summary>
    /// <param name="fullTin">The full tax ID for a vendor. When this is null or returns null, the masked ID is written.</param>
    public static string Csv(Year1099 year, string? payerTin, Func<Vendor1099, string?>? fullTin = null)
    {
        ArgumentNullException.ThrowIfNull(year);

        List<string> rows = [];
        // Only vendors a form is due for are written, exempt and under-threshold vendors never; a
        // vendor with no tax ID is still written, with an empty or masked TIN.
        foreach (Vendor1099 v in year.ToFile)
        {
            (string? line1, string? line2, string? city, string? state, string? zip) = Address(v.Address);
            rows.Add(Reporting.Csv.Row(
                Reporting.Csv.Text(v.Tax?.TaxIdKind switch { Sales.TaxIdKind.Ssn => "SSN", Sales.TaxIdKind.Ein => "EIN", _ => string.Empty }),
                Reporting.Csv.Text(fullTin?.Invoke(v) ?? v.MaskedTin),
                Reporting.Csv.Text(v.LegalName),
                Reporting.Csv.Text(v.SecondName),
                Reporting.Csv.Text(line1), Reporting.Csv.Text(line2),
                Reporting.Csv.Text(city), Reporting.Csv.Text(state), Reporting.Csv.Text(zip),
                Reporting.Csv.Amount(v.Paid),
                Reporting.Csv.Text(v.DealerCode),
                Reporting.Csv.Day(v.Tax?.W9Received),
                Reporting.Csv.Number(year.Year),
                Reporting.Csv.Text(payerTin),
                Reporting.Csv.Text(year.Form.ShortName)));
        }
        // The header order has to match the column order in Row above; the amount column takes its
        // title from the form, for example "Box 1 " followed by the box title in lower case.
        return Reporting.Csv.File(
            [
                "Recipient TIN type",
                "Recipient TIN",
                "Recipient name",
                "Recipient second name",
                "Address line 1",
                "Address line 2",
                "City",
                "State",
                "ZIP",
                "Box " + year.Form.BoxNumber + " " + year.Form.BoxTitle.ToLowerInvariant(),
                "Vendor code",
                "W-9 received",
                "Tax year",
                "Payer TIN",
                "Form",
            ],
            rows);
    }

    /// <summary>
    /// Splits an address laid out like a letter into its street lines, and the
    /// city, state and ZIP out of its last line ('City, ST 12345').
    /// </summary>
    private static (string? Line1, string? Line2, string? City, string? State, string? Zip) Address(IReadOnlyList<string> lines)
    {
        // An empty address gives five nulls, so the CSV row carries empty address cells.
        if (lines.Count == 0) return (null, null, null, null, null);
        string last = lines[^1];
        // The last comma marks the split, so a city holding a comma stays whole: "Port Royal, Bay,
        // SC 29935" gives city "Port Royal, Bay".
        int comma = last.LastIndexOf(',');
        // "City, ST 12345-6789" gives state "ST" and ZIP "12345-6789"; a ZIP+4 stays one token,
        // and any token after the ZIP is dropped.
        string rest = comma < 0 ? string.Empty : last[(comma + 1)..].Trim();
        string[] tokens = rest.Length > 0 ? rest.Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
        // With no comma the last line is taken as a street line and city, state and ZIP stay null;
        // only the first two street lines are kept.
        IReadOnlyList<string> streets = comma >= 0 ? lines.Take(lines.Count - 1).ToList() : lines;
        return (
            streets.ElementAtOrDefault(0),
            streets.ElementAtOrDefault(1),
            comma >= 0 ? last[..comma].Trim() : null,
            tokens.ElementAtOrDefault(0),
            tokens.ElementAtOrDefault(1));
    }

    /// <summary>
    /// One vendor's row, each column cut to its width.
    /// </summary>
    private static string Row(string code, string name, string tin, string w9, string paid, string status) =>
        Cut(code, 7).PadRight(8) + Cut(name, 29).PadRight(30) + Cut(tin, 11).PadRight(12) +
        Cut(w9, 8).PadRight(9) + paid.PadLeft(12) + "  " + status;

    /// <summary>
    /// A cut text keeps width - 1 characters plus "~", so it is exactly width long: "Consignments"
    /// cut to 7 becomes "Consig~".
    /// </summary>
    private static string Cut(string text, int width) =>
        text.Length <= width ? text : text[..(width - 1)] + "~";
}
