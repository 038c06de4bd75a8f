/*
 * Turns one layaway into a plain-text report. Render builds the lines top to bottom: a header
 * block, a fixed-width goods table, one row per payment, the paid and outstanding sums, then a
 * cancellation section and a conflict flag when present. It also records where the table's column
 * header sits, so the ReportDocument can use it. Left and Right lay out the columns: goods rows
 * are 8+50+5+12 = 75 characters, and sum rows are 63+12 = 75.
 */
using System.Globalization;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.Layaways;

/// <summary>
/// The state of one layaway. It shows what was set aside, what has been paid toward it, what is
/// still due and what has become of it.
/// </summary>
public static class LayawayReport
{
    /// <summary>
    /// Renders the <paramref name="layaway"/> with its goods, payments and status. When it was
    /// cancelled, the report adds the cancellation with any fee kept and any amount moved to store
    /// credit. Any conflict noted for it is printed as a flag.
    /// </summary>
    public static ReportDocument Render(Layaway layaway, string storeName, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(layaway);
        var opened = layaway.Opened;

        var lines = new List<string>
        {
            storeName,
            "Layaway " + opened.Code + " - " + opened.Customer.Name + (string.IsNullOrEmpty(opened.Customer.Phone) ? string.Empty : ", " + opened.Customer.Phone),
            $"Opened {opened.At.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {opened.StationName}; pay and pick up by {opened.PickupBy.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}",
            "Status: " + Status(layaway),
            "Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + stationName,
            string.Empty,
            "Goods set aside",
        };

        // The header row is added next, so the current count is its index; with the seven header
        // lines above, that index is 7.
        var tableHeader = lines.Count;
        lines.Add(Left("Dealer", 8) + Left("Description", 50) + Right("Qty", 5) + Right("Amount", 12));
        lines.Add(new string('-', 75));

        foreach (var line in opened.Lines)
        {
            lines.Add(Left(line.DealerCode, 8) + Left(line.Description, 50) + Right(line.Quantity.ToString(CultureInfo.InvariantCulture), 5) + Right(Money.Format(line.Amount), 12));
        }

        lines.Add(new string('-', 75));
        lines.Add(Left("Tax (worked out when it was opened)", 63) + Right(Money.Format(opened.Totals.Tax), 12));
        lines.Add(Left("Layaway total", 63) + Right(Money.Format(layaway.Total), 12));

        lines.Add(string.Empty);
        lines.Add("Payments");

        foreach (var payment in layaway.Payments)
        {
            var tender = payment.Tender switch
            {
                { Kind: TenderKind.Check, CheckNumber: string number } => $"check #{number}",
                { Kind: TenderKind.Check } => "check",
                { Kind: TenderKind.Card } card => card.Card?.Masked ?? (card.SeparateMachine ? "card - separate machine" : "card"),
                _ => "cash",
            };

            // A negative amount is money handed back. The label says so, and the amount column
            // keeps the minus sign.
            lines.Add("  " + Left(payment.By.At.LocalDateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 14)
                + Left((payment.Tender.Amount < 0 ? "given back, " : string.Empty) + tender, 47)
                + Right(Money.Format(payment.Tender.Amount), 12));
        }

        lines.Add(Left("Paid", 63) + Right(Money.Format(layaway.Paid), 12));
        // Due is clamped at zero so an overpaid layaway never shows a negative balance here.
        // Status still reads the unclamped Due.
        lines.Add(Left("Still to pay", 63) + Right(Money.Format(Math.Max(0m, layaway.Due)), 12));

        if (layaway.Cancellation is { } cancellation)
        {
            lines.Add(string.Empty);
            lines.Add($"Cancelled {cancellation.By.At.LocalDateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)} by {cancellation.By.Operator.Name}: {cancellation.Note}");

            // The fee and store-credit lines are printed only when nonzero.
            if (cancellation.Fee != 0m)
            {
                lines.Add("  Fee kept " + Money.Format(cancellation.Fee));
            }

            if (cancellation.ToStoreCredit != 0m)
            {
                lines.Add("  To store credit " + Money.Format(cancellation.ToStoreCredit));
            }
        }

        if (layaway.Conflict is { } conflict)
        {
            lines.Add(string.Empty);
            lines.Add("FLAG: " + conflict + " (crossed between the registers). Look into it.");
        }

        return new ReportDocument("Layaway " + opened.Code, lines) { TableHeaderLine = tableHeader };
    }

    /// <summary>
    /// Completed reads the first entry of Completions, so a completed layaway must have at least
    /// one. An open layaway whose Due is zero or less reads as paid in full.
    /// </summary>
    private static string Status(Layaway l) => l.Status switch
    {
        LayawayStatus.Completed => $"completed ({l.Completions[0].Number})",
        LayawayStatus.Cancelled => "cancelled",
        _ => l.Due <= 0 ? "paid in full - ready to complete" : "open, " + Money.Format(l.Due) + " to pay",
    };

    /// <summary>
    /// Text longer than width-1 is cut to width-2 characters plus "~", so a column always keeps one
    /// trailing space. For width 8, "ABCDEFGHI" becomes "ABCDEF~ ", while a 7-character text is
    /// just padded to 8.
    /// </summary>
    private static string Left(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 2)] + "~" : text).PadRight(width);

    /// <summary>
    /// Right only pads, so text longer than the width is kept whole and pushes the row past 75
    /// characters.
    /// </summary>
    private static string Right(string text, int width) => text.PadLeft(width);
}
