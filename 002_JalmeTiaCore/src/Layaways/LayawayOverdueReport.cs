/*
 * Builds the overdue-layaway printout as fixed-width text lines in a ReportDocument. A header
 * block comes first, then either a single "none" line or a table. The table has one row per
 * layaway in the caller's order, a dashed rule, and a count-and-total line. Fixed instructions
 * close the report. TableHeaderLine marks the column-heading line and stays null when the list is
 * empty.
 */
using System.Globalization;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.Layaways;

/// <summary>
/// The <see cref="LayawayReport.PastDue">Layaways past due</see> report, laid out for the shop's printer.
/// </summary>
public static class LayawayOverdueReport
{
    /// <summary>The report's title.</summary>
    public const string Title = "Layaways past due";

    /// <summary>
    /// The rows: the layaways past their pick-up-by day, in the order given, each with its
    /// days overdue and what is still to pay.
    /// </summary>
    public static ReportDocument Render(
        IReadOnlyList<Layaway> pastDue, DateOnly today, string storeName, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(pastDue);
        var lines = new List<string>
        {
            storeName,
            Title,
            $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {stationName}",
            $"Open layaways past their pick-up-by day on {today.ToString("ddd dd MMM yyyy", CultureInfo.InvariantCulture)}:",
            "each by its own day, set when it was opened.",
            string.Empty,
        };
        var tableHeaderLine = (int?)null;
        if (pastDue.Count == 0)
        {
            lines.Add("None is past due.");
        }
        else
        {
            // The index is taken before the heading is added, so it points at the heading itself:
            // index 6, after the six header lines.
            tableHeaderLine = lines.Count;
            lines.Add(
                $"{Left("Layaway", 11)}{Left("Customer", 22)}{Left("Phone", 13)}"
                + $"{Left("Pick up by", 13)}{Right("Days", 6)}{Right("To pay", 12)}");
            // The column widths add up to 77, the same width the literal rule below uses, so a
            // change to any column width needs both rules updated.
            lines.Add(new string('-', 11 + 22 + 13 + 13 + 6 + 12));
            foreach (var layaway in pastDue)
            {
                var opened = layaway.Opened;
                lines.Add(
                    $"{Left(opened.Code, 11)}{Left(opened.Customer.Name, 22)}{Left(opened.Customer.Phone ?? string.Empty, 13)}"
                    + $"{Left(opened.PickupBy.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 13)}"
                    + $"{Right(layaway.DaysOverdue(today).ToString(CultureInfo.InvariantCulture), 6)}"
                    + $"{Right(layaway.Due <= 0m ? "paid" : Money.Format(layaway.Due), 12)}");
            }

            lines.Add(new string('-', 77));
            // Rows with nothing due count as paid, and Math.Max keeps an overpaid layaway from
            // lowering the total still to pay.
            var paid = pastDue.Count(l => l.Due <= 0m);
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{pastDue.Count} past due; {Money.Format(pastDue.Sum(l => Math.Max(0m, l.Due)))} still to pay on them")
                + (paid > 0 ? string.Create(CultureInfo.InvariantCulture, $"; {paid} paid in full and not collected.") : "."));
        }

        lines.Add(string.Empty);
        lines.Add("Call the customer, or take a payment or complete it on the layaway: Enter on");
        lines.Add("this list on screen (F11, O), or Alt-F1 on the sale screen.");
        lines.Add("Forfeiting one is a cancellation an admin makes there (F8).");
        return new ReportDocument(Title, lines) { TableHeaderLine = tableHeaderLine };
    }

    /// <summary>
    /// Text longer than width-1 is cut to width-2 characters plus "~", which keeps at least one
    /// space before the next column; for example, a 12-character code at width 11 prints as 9
    /// characters, "~" and a space.
    /// </summary>
    private static string Left(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 2)] + "~" : text).PadRight(width);

    /// <summary>
    /// No truncation is done here, so a value wider than the column pushes the rest of the row
    /// right.
    /// </summary>
    private static string Right(string text, int width) => text.PadLeft(width);
}
