using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Payments;

using JalmeTia.Devices;


namespace JalmeTia.ViewModels.Sale;


/// <summary>
/// Putting a charge into a card machine that does not talk to this computer:
/// <see cref="CardMachineViewModel"/> says, on its own screen, how much to
/// type in.
///
/// The store may add a card fee (<see cref="ShopCardFees"/>): then the cashier
/// is first asked which card pays, and the charge goes in for the goods and
/// the fee together (<see cref="CardFeeCharge"/>).
/// </summary>
public static class TerminalCharge
{
    /// <summary>
    /// Whether a CUSTOMER is put through the separate card machine for
    /// <paramref name="amount"/>. A press-Enter confirmation only - the card
    /// fee is NOT asked here (<see cref="AskAsync"/> does that) - and an
    /// audit entry whatever the cashier does: whether money actually went
    /// through the machine is something nobody can check afterwards, so the
    /// till's record of it is the only record.
    /// </summary>
    /// <param name="services">The register's handles.</param>
    /// <param name="amount">What the customer is charged on the machine.</param>
    /// <param name="what">For the dialog and the audit entry - "the air fryer", "the running shop".</param>
    /// <returns>
    /// Whether the cashier said the machine was charged: Enter means it was,
    /// Esc means it was not.
    /// </returns>
    public static async Task<bool> OnSeparateMachineAsync(
        RegisterServices services,
        decimal amount,
        string what)
    {
        System.ArgumentNullException.ThrowIfNull(services);

        var machine = await services.Dialogs.ShowAsync(new CardMachineViewModel(
                        amount: amount,
                        refund: false,
                        now: () => services.Clock.Now));
        // The entry is written for both Enter and Esc, and its flag is the cashier's answer, so a
        // declined machine charge still leaves a record.
        services.Log.Write("Card terminal",
                    string.Concat(
                        string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                  $"separate card machine {Money.Format(amount)} for {what}: "),
                        machine ? "approved (the cashier pressed Enter)"
                            : "declined (the cashier pressed Esc)"),
                    machine);
        return machine;
    }

    /// <summary>
    /// What to tell the cashier when the machine approved a different amount
    /// than the card was asked for: null when it approved the goods asked.
    ///
    /// The sale books EXACTLY what the machine settled, the fee split back out
    /// of it - and SAYS it, so the cashier keeps paper for the days totals do
    /// not cross-check.
    /// </summary>
    /// <param name="sent">What the machine was asked for, and the rate behind it.</param>
    /// <param name="approved">What the terminal settled, and what it says the buyer paid.</param>
    public static string? Differs(CardFeeCharge sent, CardPayment approved)
    {
        System.ArgumentNullException.ThrowIfNull(sent);
        System.ArgumentNullException.ThrowIfNull(approved);

        // Only the goods part is compared: a fee that came out different while the goods match
        // still says nothing to the cashier.
        if (approved.Goods == sent.Goods)
        {
            return null;
        }
        var paid = Money.Format(approved.Goods);

        // With no fee on the approval the fee wording is dropped, so a fee-free approval never
        // mentions a zero fee; a missing fee name falls back to "Card fee".
        return approved.Fee > 0
            ? $"The card approved {Money.Format(approved.Amount)} of the {Money.Format(sent.Total)} asked, so {paid} is what is credited "
              + $"({Money.Format(approved.Fee)} of it is the {approved.FeeName ?? "Card fee"})."
            : $"The card approved {Money.Format(approved.Amount)} of the {Money.Format(sent.Total)} asked, so {paid} is what is credited.";
    }

    /// <summary>
    /// What to tell the cashier when the terminal settled an amount that
    /// cannot be credited. Nothing is recorded - say so, and say how to back
    /// out the charge that went through.
    /// </summary>
    /// <param name="asked">What the cashier keyed in as the customer's money.</param>
    /// <param name="approved">What the terminal settled.</param>
    /// <param name="why">Why the sale is being refused.</param>
    public static string? CannotCredit(decimal asked, CardPayment approved, string why)
    {
        System.ArgumentNullException.ThrowIfNull(approved);
        System.ArgumentNullException.ThrowIfNull(why);

        // Any trailing full stop in the reason is trimmed so the colon that follows does not come
        // after a doubled stop.
        return $"The card terminal approved {Money.Format(approved.Goods)} where {Money.Format(asked)} was asked, and {why.TrimEnd('.')}: "
            + $"nothing is recorded. Void it on the card terminal (reference {approved.ProcessorReference}).";
    }

    /// <summary>
    /// What to tell the cashier when the terminal settled MORE than asked:
    /// what was asked is credited, and the surplus is refunded on the
    /// terminal.
    /// </summary>
    /// <param name="asked">What was credited.</param>
    /// <param name="approved">What the terminal settled.</param>
    public static string? ApprovedMore(decimal asked, CardPayment approved)
    {
        System.ArgumentNullException.ThrowIfNull(approved);

        // The surplus is approved goods minus what was asked; with 12.00 settled where 10.00 was
        // asked, the cashier is told to refund 2.00.
        return $"The card terminal approved {Money.Format(approved.Goods)} where {Money.Format(asked)} was asked: {Money.Format(asked)} is credited. "
            + $"Refund the other {Money.Format(approved.Goods - asked)} on the card terminal (reference {approved.ProcessorReference}).";
    }

    /// <summary>
    /// The card fee to add for <paramref name="amount"/>, asked of the cashier
    /// - or the empty charge (<see cref="CardFeeCharge.None"/>) when the sale
    /// carries none: the card fees setting is broken or off, or the money is
    /// not a sale (<paramref name="sale"/>) and the setting does not cover such
    /// money.
    /// </summary>
    /// <param name="services">Settings to read the mode from.</param>
    /// <param name="amount">What is being charged on the machine.</param>
    /// <param name="sale">Whether the money is a sale being charged to the customer.</param>
    /// <returns>The charge with its fee: empty when the sale carries none, null when the cashier declines.</returns>
    public static async Task<CardFeeCharge> AskAsync(
        RegisterServices services,
        decimal amount,
        bool sale = true)
    {
        System.ArgumentNullException.ThrowIfNull(services);

        var fees = services.Settings.Store.CardFees;

        // A setting that fails to read wins over every other check, so the label comes from the
        // fixed "Card fee" text rather than from the settings that could not be used.
        if (fees.Problem is { } problem)
        {
            // A broken value must not surprise the cashier out of the sale
            // they are standing at: no fee, and the audit log says so. The
            // settings window is the place to see why.
            services.Log.Write("Card terminal", string.Concat("card fees setting not used (", problem, "): no card fee charged"), false);
            return CardFeeCharge.None(amount, "Card fee");
        }

        // Money that is not a sale only carries a fee when the setting covers vendor and layaway
        // money; with the feature off nothing is asked at all, and the charge keeps the store's
        // own label.
        if (!fees.On || !sale && !fees.OnVendorAndLayawayMoney)
        {
            return CardFeeCharge.None(amount, fees.Label);
        }

        var question = new CardTypeChoiceViewModel(amount, fees);
        CardType? type = await services.Dialogs.ShowAsync(question)
                    ? question.Choice
                    : null;

        // A null result is what callers read as the cashier declining, distinct from
        // CardFeeCharge.None, which means the sale goes ahead with no fee; both Esc and an Enter
        // with no card chosen land here.
        return type is { } yes
            ? fees.Quote(amount, yes)
            // A press that names no card: no charge at all.
            : null;
    }

    /// <summary>
    /// What the goods and the fee of a charge are called on the line sent
    /// to the terminal, or empty when there is no fee to say.
    /// </summary>
    public static string WithFeeSaid(CardFeeCharge sent)
    {
        System.ArgumentNullException.ThrowIfNull(sent);

        // The leading space lets the result be appended straight after other text; a zero or
        // negative fee gives an empty string so nothing dangles.
        return sent.Fee <= 0 ? string.Empty
            : $" ({Money.Format(sent.Goods)} and a {Money.Format(sent.Fee)} {sent.Name})";
    }

    /// <summary>
    /// The line that records a card sent to the terminal in the activity log:
    /// what was asked of it - on the card AND the fee, when there is one - and
    /// what it answered. The cashier's type goes down as they said it; a
    /// terminal that reported a different type is put on the line too.
    /// </summary>
    public static string RequestLine(string reference, CardFeeCharge sent, PaymentOutcome outcome)
    {
        System.ArgumentNullException.ThrowIfNull(sent);
        System.ArgumentNullException.ThrowIfNull(outcome);

        var reported = outcome is PaymentOutcome.Approved approved ? approved.ReportedType : null;
        // A type is only called out when the terminal reported one, the cashier picked one (not
        // Unknown), and the two differ; a decline never carries a reported type, so it never shows
        // this text.
        var disagreement = reported is { } said && sent.Type != CardType.Unknown && said != sent.Type
            ? $" - the terminal says {said.ToString().ToLowerInvariant()}, the cashier said {sent.Type.ToString().ToLowerInvariant()} (booked as the cashier said)"
            : string.Empty;

        // Total is what the terminal was asked for, goods and fee together; the fee and the
        // cashier's card type are added only when a fee was charged, for example "request R1 10.30
        // (card fee 0.30, credit): ...".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"request {reference} {Money.Format(sent.Total)}")
             + (sent.Fee > 0 ? $" (card fee {Money.Format(sent.Fee)}, {sent.Type.ToString().ToLowerInvariant()})" : string.Empty)
             + $": {outcome.Message}{disagreement}";
    }

    /// <summary>
    /// What was booked on the sale for the fee, said to the customer: the
    /// fee's label and amount, or nothing when there is no fee. The value
    /// comes from the payment taken on the card, which carries what was
    /// actually recorded.
    /// </summary>
    public static string FeeBooked(CardPayment card)
    {
        System.ArgumentNullException.ThrowIfNull(card);

        // Only the label decides whether a fee is spoken, so a payment with a label and a zero fee
        // still prints the fee line.
        return card.FeeLabel is { } label
            ? $" {label} {Money.Format(card.Fee)} is on top."
            : string.Empty;
    }

    /// <summary>
    /// Puts a grand total into the card terminal, said to the audit log as
    /// one line: what was asked of it and what it answered
    /// (<see cref="RequestLine"/>).
    /// </summary>
    public static async Task<PaymentOutcome> ChargeAsync(
        RegisterServices services,
        CardFeeCharge sent,
        string reference,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(services);
        System.ArgumentNullException.ThrowIfNull(sent);

        // The cancellation token goes to the terminal call itself; if that call throws or is
        // cancelled, the log line below is never written.
        var outcome = await services.Devices.PaymentTerminal
                .RequestPaymentAsync(new PaymentRequest(sent.Total, reference), cancellationToken);

        // The flag counts only an approval as success; a decline or an error is still logged
        // through the same request line.
        services.Log.Write("Card terminal", RequestLine(reference, sent, outcome), outcome is PaymentOutcome.Approved);

        return outcome;
    }
}
