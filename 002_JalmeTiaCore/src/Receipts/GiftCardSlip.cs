using System;
using System.Collections.Generic;
using System.Globalization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Core.Receipts;

/// <summary>
/// The slip printed for a gift card that was sold or loaded. It shows the card's code, the value
/// put on it and where to spend it. The customer keeps the slip as the card.
/// </summary>
public static class GiftCardSlip
{
    public const string Heading = "GIFT CARD";

    public const string KeepIt = "Keep this slip - it is the card.";

    /// <summary>
    /// The receipt reference for a bought card: its label in lower case, followed by the sale's
    /// number, so the printed slip ties back to the sale.
    /// </summary>
    public static string Reference(StoredValueRef card, InvoiceNumber sale)
    {
        ArgumentNullException.ThrowIfNull(card);
        // The label is lower-cased here, so a receipt reference never carries the label's original
        // capitals. For example, a label "Gift" on sale N becomes "gift N".
        return $"{card.Label.ToLowerInvariant()} {sale}";
    }

    /// <param name="code">The card being sold or loaded.</param>
    /// <param name="amount">What was put on it.</param>
    /// <param name="sale">The sale it was bought on.</param>
    /// <param name="at">When, in the device's zone.</param>
    /// <param name="store">The same store details as every other receipt.</param>
    /// <param name="width">Characters per line.</param>
    public static Receipt Build(
        string code,
        decimal amount,
        InvoiceNumber sale,
        DateTimeOffset at,
        StoreSettings store,
        int width = 42)
    {
        // The code is checked here because both formatting it and deriving the reference from it
        // need a value.
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(store);
        var bought = GiftCardCode.Ref(code);

        var lines = new List<ReceiptLine>
        {
            new(store.StoreName, ReceiptLineStyle.Heading),
            new(Heading, ReceiptLineStyle.Heading),
            new(string.Empty, ReceiptLineStyle.Rule),
            // The code is what the customer keeps and reads back at the counter, so it is a heading.
            new(GiftCardCode.Format(code), ReceiptLineStyle.Heading),
            new(Pair("Value", Money.Format(amount), width), ReceiptLineStyle.Heading),
            // These lines are cut to the width rather than wrapped.
            new(Fit(KeepIt, width), ReceiptLineStyle.Normal),
            new(Fit("Spend it here: give the code at the counter.", width), ReceiptLineStyle.Normal),
            new(Fit("No expiry date, no fees.", width), ReceiptLineStyle.Normal),
            new(string.Empty, ReceiptLineStyle.Rule),
        };

        // The invariant culture keeps day and month names in English, whatever the device's
        // culture. The line is cut to the width, not wrapped.
        lines.Add(new ReceiptLine(
            Fit(string.Create(CultureInfo.InvariantCulture, $"Sold {at:ddd dd MMM yyyy} on {sale}"), width),
            ReceiptLineStyle.Normal));
        lines.AddRange(ReceiptBuilder.FooterLines(store, width));

        // Setting Reference makes the slip's Name the card label plus the sale. Without it the
        // Name would be the bare sale number.
        return new Receipt(sale, lines, width) { Reference = Reference(bought, sale) };
    }

    /// <summary>Left and right joined across the full width, so the amount sits at the right margin.</summary>
    private static string Pair(string left, string right, int width)
    {
        // Room is what is left for the left text after the right text and one space. At width 42
        // with "$25.00" (6 characters), room is 35, so the line is exactly 42 characters. Room is
        // never below 1, so a right text longer than width - 2 makes the line wider than the slip.
        var room = width - right.Length - 1;
        return Fit(left, Math.Max(1, room)).PadRight(Math.Max(1, room)) + " " + right;
    }

    /// <summary>
    /// Text is cut with no ellipsis, so the end of a long line is lost.
    /// </summary>
    private static string Fit(string text, int width) => text.Length > width ? text[..width] : text;
}
