using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The card machine is asked to take the card: type the amount on the separate machine and
/// let it approve. JalmeTia knows nothing about the card - no terminal protocol, no receipt
/// from us - only that this much was paid by card.
/// </summary>
public sealed class CardMachineViewModel : DialogViewModel
{
    /// <summary>How long the dialog holds off without any key, so the Enter that squeezed in
    /// behind the Print - the instant the card machine beeps - cannot approve the card before
    /// it was even asked for. Whatever was typed in that moment is swallowed in full.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The clock is injected so the settle window can be checked against a fixed time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly DateTimeOffset _shown;

    /// <summary>
    /// Total is optional; when it is given and differs from the amount, the screen explains that
    /// the card pays only part.
    /// </summary>
    public CardMachineViewModel(decimal amount, bool refund, Func<DateTimeOffset> now, decimal? total = null)
    {
        ArgumentNullException.ThrowIfNull(now);
        // Zero or a negative amount is refused here, so a refund is carried by the refund flag,
        // never by a negative amount.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "The card machine is only asked for an amount above zero.");
        Amount = amount;
        IsRefund = refund;
        Total = total;
        _now = now;
        // The moment the dialog appeared, taken once; the settle window is measured from it.
        _shown = now();
    }

    public decimal Amount { get; }

    public bool IsRefund { get; }

    /// <summary>
    /// The whole transaction being asked for (the sale's due, or the refund's total) when paying
    /// part by card: the amount asked for is then only that part, so the screen says so - the rest
    /// is paid another way. Null means the card machine is asked for the whole amount.
    /// </summary>
    public decimal? Total { get; }

    public override string Title => IsRefund ? "Refund on the card machine" : "Card on the card machine";

    public string AmountText => Money.Format(Amount);

    public string Lead => IsRefund ? "Refund this on the card machine" : "Type this into the card machine";

    public string Headline => IsRefund ? $"Refund {AmountText} on the card machine" : $"Type {AmountText} into the card machine";

    public string Step => IsRefund
        ? "When the card machine has refunded it, press Enter. If it doesn't go through, press Esc."
        : "When the card machine approves it, press Enter. If it's declined, press Esc.";

    /// <summary>
    /// Empty when there is no total or the total equals the amount, since then the card pays all of
    /// it and there is nothing to explain.
    /// </summary>
    public string Context => Total is not { } total || total == Amount ? string.Empty
        : $"The card part of the {Money.Format(total)} {(IsRefund ? "refund" : "sale")}: the rest is {(IsRefund ? "given back" : "paid")} another way.";

    /// <summary>The note the screen shows: JalmeTia keeps nothing about the card.</summary>
    public const string NothingKept = "Nothing about the card is typed here or kept - only that this much was paid by card.";

    public string Note => NothingKept;

    protected override IReadOnlyList<RailAction> BuildActions() => new[]
    {
        new RailAction("Enter", IsRefund ? "Refunded" : "Approved", new RelayCommand(Accept), RailTone.Positive) { Help = IsRefund
            ? "The card machine has refunded the amount: the refund is recorded as a card refund on the separate machine."
            : "The card machine approved the amount: it is recorded as a card payment on the separate machine, nothing else about the card." },
        new RailAction("Esc", IsRefund ? "Didn't go through" : "Declined", new RelayCommand(Cancel)) { Help = IsRefund
            ? "The refund did not go through on the card machine: nothing is recorded; try again, or give that part back in cash."
            : "The card machine declined it: nothing is taken, and you are back at payment to try again or take another tender." },
    };

    /// <summary>
    /// An Enter less than Settle after the dialog appeared is refused, for example one pressed 0.4
    /// seconds after; from 1 second on it approves.
    /// </summary>
    protected override bool OnAccepting() => _now() - _shown >= Settle;
}
