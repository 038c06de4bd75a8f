using System.Globalization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Store;

namespace JalmeTia.Core.Receipts;

/// <summary>
/// The answer to looking up a gift card or a store credit account's value - not a receipt, because nothing was
/// bought: the printer shows the balance, where a sale's receipt shows the invoice number.
/// </summary>
public static class BalanceSlip
{
    /// <summary>Its heading, printed large above the balance</summary>
    public const string GiftCardHeading = "GIFT CARD BALANCE";

    /// <summary>The customer account's heading</summary>
    public const string StoreCreditHeading = "STORE CREDIT BALANCE";

    /// <summary>Said on the slip - a customer shouldn't hand one over thinking it's a returns slip</summary>
    public const string NotAReceipt = "Not a receipt: nothing was bought.";

    /// <summary>Which account this is, and when it was asked</summary>
    public static string Reference(StoredValueRef account, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(account);
        // A gift card goes by its lowercased label, a customer account by its customer number, so
        // two lookups of one card share a reference.
        string target = account.Kind == StoredValueKind.GiftCard
            ? account.Label.ToLowerInvariant()
            : "store credit " + account.CustomerNumber;
        // The time stamp is to the second, so two lookups of one account in the same second get
        // the same reference.
        return string.Create(CultureInfo.InvariantCulture, $"balance {target} {at:yyyyMMdd-HHmmss}");
    }

    /// <param name="account">Which account was asked for - its label and number</param>
    /// <param name="balance">What it holds now (a customer account's can be below zero)</param>
    /// <param name="onRecord">Whether it is there at all (otherwise <paramref name="balance"/> is zero and says so)</param>
    public static Receipt Build(
        StoredValueRef account,
        decimal balance,
        bool onRecord,
        StoreSettings store,
        string stationName,
        DateTimeOffset at,
        int width = 42)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(store);

        var lines = new List<ReceiptLine>
        {
            new(store.StoreName, ReceiptLineStyle.Heading),
            new(account.Kind == StoredValueKind.GiftCard ? GiftCardHeading : StoreCreditHeading,
                ReceiptLineStyle.Heading),
            new(Fit(string.Create(CultureInfo.InvariantCulture, $"{at:ddd dd MMM yyyy HH:mm}"), width), ReceiptLineStyle.Normal),
            new(Fit(stationName, width), ReceiptLineStyle.Normal),
            new(string.Empty, ReceiptLineStyle.Rule),
            new(Fit(account.Label, width), ReceiptLineStyle.Normal),
            new(Pair("Balance", Money.Format(balance), width), ReceiptLineStyle.Heading),
        };
        // An account not on record prints its zero balance with a note, so the zero does not read
        // as an empty card; a below-zero note shows only for accounts on record.
        if (!onRecord)
        {
            lines.Add(new ReceiptLine(Fit("Not on record here: ask the office.", width), ReceiptLineStyle.Normal));
        }
        else if (balance < 0)
        {
            lines.Add(new ReceiptLine(Fit("Below zero: the office will look into it.", width), ReceiptLineStyle.Normal));
        }

        lines.Add(new ReceiptLine(Fit(NotAReceipt, width), ReceiptLineStyle.Normal));
        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.AddRange(ReceiptBuilder.FooterLines(store, width));
        // A balance slip has no invoice, so its number is left default and the reference
        // identifies it instead.
        return new Receipt(default, lines, width) { Reference = Reference(account, at) };
    }

    // Left-aligned label, right-aligned figure on one line, never wider than the printer
    private static string Pair(string left, string right, int width)
    {
        // The label gets the width left after the figure and one space; for a figure wider than
        // the printer the gap stays 1 and the line runs over.
        int gap = width - right.Length - 1;
        return Fit(left, Math.Max(1, gap)).PadRight(Math.Max(1, gap)) + " " + right;
    }

    private static string Fit(string text, int width) =>
        text.Length > width ? text[..width] : text;
}
