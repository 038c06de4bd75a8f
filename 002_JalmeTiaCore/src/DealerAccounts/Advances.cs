using System.Globalization;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// An advance payment to a dealer, as posted to the dealer's account.
/// </summary>
public static class Advances
{
    /// <summary>
    /// Books the advance on the day it was posted, and that day also picks the billing month named
    /// on the line, so a backdated PostedBy moves both.
    /// </summary>
    public static AccountPosting Posting(
        System.Guid id, string dealerCode, decimal amount, long checkNumber, string? note, PostedBy by)
    {
        // Checked first because the day and month below are both read from it.
        System.ArgumentNullException.ThrowIfNull(by);
        var month = BillingMonth.Of(by.Day);
        return new AccountPosting(
            id,
            Sales.Dealer.NormaliseCode(dealerCode),
            by.Day,
            by,
            string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        [
            // The month and the check number, frozen on the record: which month of sales it was
            // taken against, whenever it is looked at, and what the management wrote on it.
            new AccountLine(
                AccountLineKind.Advance, amount, "Advance, " + month.Name + " sales")
            { Month = month.ToString(), CheckNumber = checkNumber.ToString(CultureInfo.InvariantCulture) },
        ]);
    }

    /// <summary>
    /// What is still open of the advances posted on or before <paramref name="day"/>.
    /// </summary>
    public static decimal OpenOn(DealerLedger ledger, System.DateOnly day, VendorTerms terms)
    {
        // Only advance lines posted on or before the day count, even if Charges returns later
        // ones; their open amounts are added, so none gives zero.
        System.ArgumentNullException.ThrowIfNull(ledger);
        return ledger.Charges(day, terms)
            .Where(c => c.Line.Kind == AccountLineKind.Advance && c.Posting.On <= day)
            .Sum(c => c.Open);
    }
}
