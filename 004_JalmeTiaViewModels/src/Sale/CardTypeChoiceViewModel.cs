using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// Asks whether the customer pays a card amount by credit or by debit, credit the default,
/// each carrying its own fee when the shop takes them. It only records which card was chosen;
/// Esc sends nothing at all.
/// </summary>
public sealed class CardTypeChoiceViewModel : DialogViewModel
{
    public CardTypeChoiceViewModel(decimal amount, ShopCardFees fees)
    {
        // Only the fees are checked for null; the amount is not checked here.
        ArgumentNullException.ThrowIfNull(fees);
        Amount = amount;
        Fees = fees;
    }

    public decimal Amount { get; }
    public ShopCardFees Fees { get; }

    /// <summary>The card the customer chose - set only when Accept closes the dialog; null after a Cancel.</summary>
    public CardType? Choice { get; private set; }

    public override string Title => "Credit or debit?";

    public string Message =>
        $"Is the customer paying {Money.Format(Amount)} by credit or by debit? " +
        $"Credit: {Charge(CardType.Credit)}. Debit: {Charge(CardType.Debit)}.";

    /// <summary>The keys that move the dialog along.</summary>
    public string KeysLine => "C or Enter for credit, D for debit. Esc sends nothing and charges no " + Fees.Label + ".";

    /// <summary>
    /// With a fee the customer sees the amount plus fee, for example 100.00 with a 3 percent fee
    /// shows 103.00 and the 3.00 added; with no fee, only the amount.
    /// </summary>
    private string Charge(CardType type)
    {
        var fee = Fees.FeeOn(Amount, type);
        return fee > 0
            ? $"{Money.Format(Amount + fee)} ({ShopCardFees.Describe(Fees.Label, Fees.PercentFor(type))} {Money.Format(fee)} added)"
            : Money.Format(Amount) + " (no " + Fees.Label + ")";
    }

    /// <summary>
    /// Enter repeats C for credit, so credit is the default; it is not the default binding, so C
    /// stays the key shown.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() => new[]
    {
        new RailAction("C", "Credit", new RelayCommand(() => Take(CardType.Credit)), RailTone.Positive) { Help = "The customer pays by credit card: the shop's credit card fee is added and the total sent to the card terminal." },
        new RailAction("D", "Debit", new RelayCommand(() => Take(CardType.Debit)), RailTone.Positive) { Help = "The customer pays by debit card: the shop's debit card fee (if any) is added and the total sent to the card terminal." },
        new RailAction("Enter", "Credit", new RelayCommand(() => Take(CardType.Credit)), RailTone.Normal, ShowOnRail: false) { Help = "The same as C: credit." },
        new RailAction("Esc", "Cancel", new RelayCommand(Cancel)) { Help = "Sends nothing to the card terminal: back to the payment." },
    };

    /// <summary>
    /// Choice is set before Close, so it is already there when whoever opened the dialog reads it.
    /// </summary>
    private void Take(CardType type)
    {
        Choice = type;
        Close(true);
    }
}
