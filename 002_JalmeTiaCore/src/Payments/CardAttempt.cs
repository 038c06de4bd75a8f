/*
 * Describes a card refund or void sent against a sale, carries how it settled once that is known,
 * and reports the first broken field rule as a message.
 */
using System.Globalization;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Payments;

public sealed record CardAttemptSettlement(CardAttemptOutcome How, int Register, string StationName, DateTimeOffset At);

public sealed record CardAttempt(Guid Id, InvoiceNumber Sale, string Card, string Label, decimal Amount, bool ForVoid,
    int Register, string StationName, DateTimeOffset At)
{
    public CardAttemptSettlement? Settled { get; init; }

    /// <summary>
    /// Rules are checked in order and only the first failure is returned; null means every rule
    /// passes, so an empty Id with a zero Amount yields only the id message.
    /// </summary>
    public string? Problem => Guid.Empty == Id ? "an attempt needs its id"
        : string.IsNullOrWhiteSpace(Card) || string.IsNullOrWhiteSpace(Label) ? "an attempt names the card it was sent to"
        : Amount <= 0 || Amount != Money.Round(Amount) ? "an attempt's amount is whole cents above zero"
        : Register < 1 || Sale.Register < 1 ? "an attempt names its sale and its register"
        : Settled is not null && Settled.Register < 1 ? "a settling names its register"
        : null;

    public string Said => string.Create(CultureInfo.InvariantCulture,
        $"{Label} {Money.Format(Amount)} ({(ForVoid ? "the void of" : "a refund on")} {Sale})");
}
