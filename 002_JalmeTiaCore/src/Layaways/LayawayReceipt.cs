using System.Globalization;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Store;

namespace JalmeTia.Core.Layaways;

/// <summary>
/// The slip the customer takes away when goods are put aside. It lists the goods and the total.
/// It shows what was paid now, what has been paid so far and what is still to pay. It also gives
/// the date by which the goods must be paid for and picked up. <see cref="Receipt.Reference"/>
/// names the layaway and the payment it was printed for.
/// </summary>
public static class LayawayReceipt
{
    public const string Heading = "*** LAYAWAY ***";

    /// <summary>
    /// The slip that a payment toward a layaway prints: the amount, the running balance and when
    /// it's due. When <paramref name="payment"/> is <see langword="null"/>, no payment line is printed.
    /// </summary>
    public static Receipt Build(Layaway layaway, LayawayPayment? payment, StoreSettings store, int width = 42)
    {
        ArgumentNullException.ThrowIfNull(layaway);
        ArgumentNullException.ThrowIfNull(store);

        // Every header, line and tender detail comes from the layaway as it was opened, so a later
        // payment slip reprints the same goods and tax.
        var opened = layaway.Opened;

        var lines = new List<ReceiptLine>
        {
            new(store.StoreName, ReceiptLineStyle.Heading),
            new(Heading, ReceiptLineStyle.Heading),
            new(Pair(opened.Code, (payment?.By.At ?? opened.At).ToString("ddd dd MMM yyyy HH:mm", CultureInfo.InvariantCulture), width), ReceiptLineStyle.Normal),
            new(Fit($"Customer: {opened.Customer.Name}", width), ReceiptLineStyle.Normal),

            new(string.Empty, ReceiptLineStyle.Rule),
        };

        foreach (var line in opened.Lines)
        {
            lines.Add(new ReceiptLine(Fit($"{line.DealerCode} {line.Description}", width), ReceiptLineStyle.Normal));
            lines.Add(new ReceiptLine(Pair($"  {line.Quantity} @ {Money.Format(line.UnitPrice)}", Money.Format(line.Amount), width), ReceiptLineStyle.Normal));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.Add(new ReceiptLine(Pair("Tax", Money.Format(opened.Totals.Tax), width), ReceiptLineStyle.Normal));
        lines.Add(new ReceiptLine(Pair("LAYAWAY TOTAL", Money.Format(layaway.Total), width), ReceiptLineStyle.Heading));

        if (payment is not null)
        {
            // The first matching arm wins, so a check with a number must come before a bare check.
            // A card taken on a separate machine shows its label, because that machine holds no
            // masked number here.
            var tender = payment.Tender switch
            {
                { Kind: TenderKind.Check, CheckNumber: string number } => $"Check #{number}",
                { Kind: TenderKind.Check } => "Check",
                { Kind: TenderKind.Card, SeparateMachine: true } t => t.Label,
                { Kind: TenderKind.Card } card => $"{card.Card?.Masked} ref {card.Card?.ProcessorReference}",
                _ => "Cash",
            };

            lines.Add(new ReceiptLine(
                Pair((payment.Tender.Amount >= 0 ? "Paid now (" : "Given back (") + tender + ")", Money.Format(Math.Abs(payment.Tender.Amount)), width),
                ReceiptLineStyle.Normal));

            lines.AddRange(ReceiptBuilder.CardFeeLines(payment.Tender.Card, width, false));
            lines.AddRange(CardPayment.MarkIfSimulated(payment.Tender.Card));
        }

        lines.Add(new ReceiptLine(Pair("Paid so far", Money.Format(layaway.Paid), width), ReceiptLineStyle.Normal));
        // Due can drop below zero after overpaying. The slip then shows zero rather than a
        // negative balance.
        lines.Add(new ReceiptLine(Pair("Still to pay", Money.Format(Math.Max(0m, layaway.Due)), width), ReceiptLineStyle.Heading));
        lines.Add(new ReceiptLine(Fit($"Pay and pick up by {opened.PickupBy.ToString("ddd dd MMM yyyy", CultureInfo.InvariantCulture)}", width), ReceiptLineStyle.Normal));

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.Add(new ReceiptLine(Fit("The goods are held for you until then.", width), ReceiptLineStyle.Normal));
        lines.Add(new ReceiptLine(Fit("Signed ______________________________", width), ReceiptLineStyle.Normal));

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.AddRange(ReceiptBuilder.FooterLines(store, width));

        return new Receipt(default, lines, width)
        {
            Reference = "layaway " + opened.Code + " " + (payment?.Id ?? opened.Id).ToString("N")[^6..],
        };
    }

    private static string Pair(string left, string right, int width)
    {
        // The left text gets whatever the right text leaves, less one space. With width 42 and
        // "$12.50" it gets 35 characters. The left side keeps at least one character, so a right
        // side too long for the width makes the line run past it.
        var join = width - right.Length - 1;

        return Fit(left, Math.Max(1, join)).PadRight(Math.Max(1, join)) + " " + right;
    }

    /// <summary>
    /// A long text is cut at the width with no marker.
    /// </summary>
    private static string Fit(string text, int width) =>
        text.Length <= width ? text : text[..width];
}
