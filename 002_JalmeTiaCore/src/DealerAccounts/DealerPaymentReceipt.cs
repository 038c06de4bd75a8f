/*
 * Builds the printable receipt for a dealer's payment posting as a list of styled lines. Store and
 * heading lines come first, then the time, station and dealer lines, and then for each posting
 * line a "Paid on account" line and a tender line plus any card-fee and simulation lines. An
 * optional note, the closing balance and the store footer follow. Every text line goes through Fit
 * or Pair, so it is cut to the given width.
 */
namespace JalmeTia.Core.DealerAccounts;

using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Store;

/// <summary>
/// The receipt a dealer carries away from the desk for a payment received on account.
/// It is not a sale, so it includes no sales tax.
/// </summary>
public static class DealerPaymentReceipt
{
    public const string Heading = "*** VENDOR PAYMENT ***";

    public static string Reference(AccountPosting posting)
    {
        ArgumentNullException.ThrowIfNull(posting);
        // Formatting the id as "N" gives 32 hex digits with no hyphens, and the slice keeps the
        // last six of them as a short tag.
        return $"vendor payment {posting.DealerCode} {posting.Id.ToString("N")[^6..]}";
    }

    public static Receipt Build(AccountPosting posting, string dealerName, decimal balanceAfter,
        StoreSettings store, int width = 42)
    {
        ArgumentNullException.ThrowIfNull(posting);
        ArgumentNullException.ThrowIfNull(store);

        List<ReceiptLine> lines =
        [
            new(store.StoreName, ReceiptLineStyle.Heading),
            new(Heading, ReceiptLineStyle.Heading),
            new(Fit(posting.By.At.ToString("ddd dd MMM yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture), width), ReceiptLineStyle.Normal),
            new(Fit(posting.By.StationName, width), ReceiptLineStyle.Normal),
            new(Fit($"Vendor {posting.DealerCode} {dealerName}", width), ReceiptLineStyle.Normal),
            new(string.Empty, ReceiptLineStyle.Rule),
        ];

        foreach (AccountLine line in posting.Lines)
        {
            // A posting line with no tender falls to the default arm and prints "Cash". A check
            // prints its number only when one is present.
            string payment = line.Tender?.Kind switch
            {
                TenderKind.Check when line.Tender.CheckNumber is { } n => $"Check #{n}",
                TenderKind.Check => "Check",
                TenderKind.Card when line.Tender.SeparateMachine => line.Tender.Label,
                TenderKind.Card when line.Tender.Card is { } card =>
                    $"{card.Masked} ref {card.ProcessorReference}",
                _ => "Cash",
            };
            lines.Add(new(Pair("Paid on account", Money.Format(line.Amount), width),
                ReceiptLineStyle.Heading));
            lines.Add(new(Pair(payment, Money.Format(line.Amount), width), ReceiptLineStyle.Normal));
            lines.AddRange(ReceiptBuilder.CardFeeLines(line.Tender?.Card, width));
            lines.AddRange(CardPayment.MarkIfSimulated(line.Tender?.Card));
        }

        string? note = posting.Note;
        if (note is { Length: > 0 })
            lines.Add(new(Fit(note, width), ReceiptLineStyle.Normal));
        lines.Add(new(string.Empty, ReceiptLineStyle.Rule));
        // A negative balance is shown as its absolute value under a credit label. For example, -15
        // prints as a credit of 15.
        lines.Add(new(Pair(balanceAfter < 0 ? "Credit on account" : "Balance owed",
            Money.Format(Math.Abs(balanceAfter)), width), ReceiptLineStyle.Normal));
        lines.Add(new(Fit("Not a sale: no goods, no sales tax.", width), ReceiptLineStyle.Normal));
        lines.Add(new(string.Empty, ReceiptLineStyle.Rule));
        lines.AddRange(ReceiptBuilder.FooterLines(store, width));

        return new Receipt(default, lines, width) { Reference = Reference(posting) };
    }

    static string Pair(string left, string right, int width)
    {
        // Example: at width 42 with a six-character amount, gap is 35, so the left text is cut or
        // padded to 35 characters and then a space and the amount follow, 42 in all. If the amount
        // is wider than the width, gap clamps to 1 and the line runs past the width.
        int gap = width - right.Length - 1;
        return Fit(left, Math.Max(1, gap)).PadRight(Math.Max(1, gap)) + ' ' + right;
    }

    /// <summary>
    /// Text is cut at the width, never wrapped.
    /// </summary>
    static string Fit(string text, int width) => text.Length <= width ? text : text[..width];
}
