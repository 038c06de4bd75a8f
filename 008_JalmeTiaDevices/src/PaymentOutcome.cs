using JalmeTia.Core;
using JalmeTia.Core.Payments;

namespace JalmeTia.Devices;

/// <summary>The customer's result of a card sale.</summary>
public abstract record PaymentOutcome
{
    /// <summary>
    /// Each outcome supplies the text shown to the cashier; the terminal's own reason or detail is
    /// carried into it unchanged.
    /// </summary>
    public abstract string Message { get; }

    /// <summary>
    /// Private protected keeps the set of outcomes closed to this assembly, so a switch over the
    /// nested records stays exhaustive.
    /// </summary>
    private protected PaymentOutcome()
    {
    }

    /// <summary>Approved - the only outcome that lets the sale through.</summary>
    public sealed record Approved(CardPayment Payment) : PaymentOutcome
    {
        /// <summary>
        /// Note is appended only when set, with a leading space; a null note adds nothing.
        /// </summary>
        public override string Message =>
            "Approved: " + Payment.Masked + ", " + Money.Format(Payment.Amount)
            + (Note is null ? string.Empty : " " + Note);

        /// <summary>
        /// Init-only, so a note can be attached after construction without changing the payment
        /// itself.
        /// </summary>
        public string? Note { get; init; }

        /// <summary>
        /// What the terminal charged as its fee, as reported with the payment.
        /// </summary>
        public decimal TerminalFee => Payment.Fee;

        /// <summary>
        /// The card type the terminal reported. Null when the device does not
        /// report one; never a guess.
        /// </summary>
        public CardType? ReportedType { get; init; }
    }

    /// <summary>Declined - no funds, card refused, cancelled on the pad.</summary>
    public sealed record Declined(string Reason) : PaymentOutcome
    {
        /// <summary>
        /// Reason is shown as given, so it should already be cashier-readable.
        /// </summary>
        public override string Message => "Declined: " + Reason;
    }

    /// <summary>The customer pressed cancel on the pad.</summary>
    public sealed record Cancelled() : PaymentOutcome
    {
        public override string Message => "Cancelled on the terminal.";
    }

    /// <summary>The card terminal could not be reached.</summary>
    public sealed record TerminalOffline(string Detail) : PaymentOutcome
    {
        /// <summary>
        /// Offline means the terminal was not reached, unlike Unknown, where a request may have
        /// gone out.
        /// </summary>
        public override string Message => "Card terminal offline: " + Detail;
    }

    /// <summary>Nothing was sent to the card terminal at all, so the sale is
    /// free to retry once the problem is fixed - the opposite of
    /// <see cref="Unknown"/>, where the answer was lost.</summary>
    public sealed record Refused(string Reason) : PaymentOutcome
    {
        /// <summary>
        /// Reason follows a full sentence, so it should read as a sentence of its own.
        /// </summary>
        public override string Message => "Nothing was sent to the card terminal. " + Reason;
    }

    /// <summary>
    /// The answer was lost to a communications fault. The transaction may or may not have
    /// happened: tell the customer, check the terminal's last transaction, and only then
    /// try again. Never sell on this answer, and never pretend it is a decline.
    /// </summary>
    public sealed record Unknown(string Detail) : PaymentOutcome
    {
        /// <summary>
        /// Kept as a constant so the same warning can be shown apart from Message; it guards
        /// against charging the card twice by retrying blind.
        /// </summary>
        public const string CheckTheTerminal =
            "Check the card terminal's last transaction before trying again: " +
            "if it went through, void it on the terminal first - sending it again could charge the card twice.";

        /// <summary>
        /// Detail sits between fixed text, so an empty detail still leaves a readable sentence.
        /// </summary>
        public override string Message =>
            "The card terminal did not say whether it went through: " + Detail + ". " + CheckTheTerminal;

        /// <summary>
        /// The transaction the lost answer may have belonged to. It is still pending afterwards.
        /// </summary>
        public PendingAttempt? Attempt { get; init; }
    }
}
