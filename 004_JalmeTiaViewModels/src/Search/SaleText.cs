using System;
using System.Linq;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Search;

namespace JalmeTia.ViewModels.Search;

/// <summary>
/// The words the Store Search screen says about a ticket: what it was "paid with", the tender columns, and
/// the way a line is spoken. One place, so the search list, Void Sale's Sale Lookup, and getting a sale back
/// all put a ticket's events in the same words: cash, check, card, gift, layaway payments.
/// </summary>
public static class SaleText
{
    /// <summary>
    /// What the ticket was paid with, in one line: "cash $3.00" or "Visa ••4242 $42.00, gift $5.00".
    /// A ticket with no tenders reads as "nothing".
    /// </summary>
    public static string Paid(CompletedSale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // An empty tender list reads as "nothing" rather than an empty string, so the column and
        // the spoken row never go blank.
        return sale.Tenders.Count == 0
            ? "nothing"
            : string.Join(", ", sale.Tenders.Select(Tender));
    }

    /// <summary>
    /// The short payment word a Store Search row shows in its table: the card brand and last four,
    /// the check number with its amount. A card paid on a separate machine, a card with no details,
    /// a check with no number, and every other tender fall back to the full Tender words.
    /// </summary>
    public static string PaidShort(CompletedSale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        return sale.Tenders.Count == 0
            ? "nothing"
            : string.Join(", ", sale.Tenders.Select(t =>
            {
                switch (t.Kind)
                {
                    // The guard on SeparateMachine and Card sends a card without details or paid
                    // on another machine to the default branch, so it falls back to the full
                    // Tender words.
                    case TenderKind.Card when t.Card is { } card && !t.SeparateMachine:
                        // Without a last four the brand stands alone: "Visa $42.00", not "Visa
                        // $42.00".
                        string cardWord = card.HasLastFour ? $"{card.Brand} {card.Last4}" : card.Brand;
                        return $"{cardWord} {Money.Format(Math.Abs(t.Amount))}";
                    // A check with no number skips this case and reads as "check $3.00" through
                    // Tender.
                    case TenderKind.Check when t.CheckNumber is { } number:
                        return $"check {number} {Money.Format(Math.Abs(t.Amount))}";
                }
                // Only card and numbered check have short wording; every other kind reads exactly
                // as in Paid.
                return Tender(t);
            }));
    }

    /// <summary>
    /// One event's payment: "cash $3.00", "check #1042 $3.00" (or "check $3.00" with no number),
    /// the card's label and amount, the gift card's label (or its kind) and amount, and
    /// "layaway payments $25.00" for a payment on a layaway. Any other tender reads as cash.
    /// </summary>
    public static string Tender(Tender tender)
    {
        ArgumentNullException.ThrowIfNull(tender);
        // The absolute value keeps the words the same whatever the amount's sign: an amount of -3
        // and one of 3 both read "$3.00".
        string amount = Money.Format(Math.Abs(tender.Amount));
        return tender.Kind switch
        {
            TenderKind.Check => tender.CheckNumber is { } number ? $"check #{number} {amount}" : $"check {amount}",
            TenderKind.Card => $"{tender.Label} {amount}",
            TenderKind.GiftCard or TenderKind.StoreCredit => $"{tender.StoredValue?.Label ?? tender.Kind.ToString()} {amount}",
            TenderKind.Layaway => $"layaway payments {amount}", // a payment on a ticket with a hold
            _ => $"cash {amount}",
        };
    }
}

/// <summary>
/// One chip in the Paid by filter: a payment kind with its label and whether it is selected.
/// A null Kind is the "Any" entry.
/// </summary>
public sealed record PaidByOption(TenderKind? Kind, string Label, bool IsSelected);

/// <summary>
/// One row in the Store Search results: number, when, register, items, paid by, total,
/// and why the row matched.
/// </summary>
public sealed record StoreSearchRow(
    SaleSearchHit Hit,
    string Number,
    string When,
    string Register,
    string Items,
    string Paid,
    string Total,
    string Why)
{
    public CompletedSale Sale => Hit.Sale;

    /// <summary>
    /// What a screen reader says for the row, columns in screen order and the reason last.
    /// </summary>
    public string AccessibleName => $"{Number}, {When}, {Register}, {Items}, {Paid}, total {Total}. {Why}";
}
