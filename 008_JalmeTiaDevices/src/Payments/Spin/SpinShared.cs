using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Payments;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// Reading of SPIn station answers that the terminal bridges share: the card payment a station reports,
/// a fee it added to the amount, the amounts as it prints them and the tender it names.
/// </summary>
internal static class SpinShared
{
    /// <summary>
    /// The card payment a station reports.  A bridge passes <paramref name="simulated"/> when the station is
    /// the simulator, and the reference then carries the "SIM-" marker.
    /// </summary>
    public static CardPayment Payment(string? brand, string? last4, string? processorReference, string? authCode,
        decimal amount, string id, bool simulated = false)
    {
        // A station's own reference when it has one, else one made from the payment's id.
        var reference = processorReference ?? "SPIn " + id;
        // A station's reference that already starts with the simulator marker is prefixed so it is not read as simulated.
        if (reference.StartsWith("SIM-", StringComparison.Ordinal)) reference = "PN " + reference;
        // The marker goes on after the "PN " guard, so only a simulated payment's reference starts
        // with "SIM-".
        if (simulated) reference = "SIM-" + reference;
        // The authorization code the bank returned travels with the reference.
        if (authCode is { } auth) reference += " auth " + auth;
        // Without last four digits the payment is built through its own factory; a missing brand
        // reads "Card".
        return last4 is null
            ? CardPayment.WithoutLastFour(amount, brand ?? "Card", reference)
            : new CardPayment(amount, brand ?? "Card", last4, reference);
    }

    /// <summary>
    /// Whether an amount the station added on top of the approved one is booked as a terminal fee.  On a
    /// sale, a whole-cent addition smaller than the approved amount is booked; otherwise the payment stands
    /// as approved and the operator is shown both figures.
    /// </summary>
    public static (CardPayment Payment, string? Note) WithTerminalFee(bool sale, decimal? total,
        CardPayment payment, decimal approved, Action<string> log)
    {
        // No total, or a total at or below the approved amount, leaves the payment as approved
        // with no note.
        if (total is not { } t || t <= approved) return (payment, null);
        var surcharge = t - approved;
        // Only a sale with a whole-cent surcharge below the approved amount is booked: 10.00
        // approved and 10.35 total books 0.35, while 10.00 and 20.00 is only reported.
        if (!sale || surcharge != Money.Round(surcharge) || surcharge >= approved)
        {
            // Shown keeps every digit, so a fractional surcharge such as 0.345 is logged as it
            // came.
            log($"the terminal added {Shown(surcharge)} (total {Shown(t)}) - not booked");
            return (payment, $"The card terminal added {Shown(surcharge)} to the {Money.Format(approved)} " +
                             $"(a fee the register does not book); the customer paid {Shown(t)}.");
        }
        log($"the terminal added {Shown(surcharge)} (total {Shown(t)}) - booked as a card fee");
        // The booked payment carries the full total the customer paid, with the surcharge marked
        // on it as the fee.
        return (new CardPayment(t, payment.Brand, payment.Last4, payment.ProcessorReference).WithTerminalFee(surcharge),
            $"The card terminal added a {Money.Format(surcharge)} fee to the {Money.Format(approved)}: " +
            $"the customer paid {Money.Format(t)}, and the fee is booked on the sale.");
    }

    /// <summary>
    /// The approval a station reports: for the whole amount, the payment with any fee the station
    /// added (<see cref="WithTerminalFee"/>); for less than asked, the part approved, with a note of
    /// what is still owed.
    /// </summary>
    public static PaymentOutcome.Approved Approval(bool sale, decimal asked, decimal approved, decimal? total,
        CardPayment payment, string? paymentType, Action<string> log)
    {
        var (booked, note) = approved < asked
            ? (payment, $"The card terminal approved {Money.Format(approved)} of the {Money.Format(asked)}; "
                + $"{Money.Format(asked - approved)} is still owed.")
            : WithTerminalFee(sale, total, payment, approved, log);
        return new PaymentOutcome.Approved(booked) { Note = note, ReportedType = Reported(paymentType) };
    }

    /// <summary>The amount formatted as money when it is whole cents, otherwise with all its digits.</summary>
    public static string Shown(decimal amount) =>
        amount == Money.Round(amount) ? Money.Format(amount) : amount.ToString(CultureInfo.InvariantCulture);

    /// <summary>The card type a station reports as its payment type, or <c>null</c> when it names neither credit nor debit.</summary>
    public static CardType? Reported(string? paymentType) => paymentType switch
    {
        "Credit" => CardType.Credit,
        "Debit" => CardType.Debit,
        _ => null,
    };

    /// <summary>What a charge that did not land leaves standing, for the operator's message.</summary>
    public static string Nothing(bool sale) => sale ? "nothing was charged" : "nothing was refunded";
}
