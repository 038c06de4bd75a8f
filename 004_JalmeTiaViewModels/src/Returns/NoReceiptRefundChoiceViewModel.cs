using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Returns;

/// <summary>
/// The admin's one choice once they have approved a no-receipt refund: cash back from the
/// drawer, or onto the named customer's store credit.
/// </summary>
public sealed class NoReceiptRefundChoiceViewModel : DialogViewModel
{
    public NoReceiptRefundChoiceViewModel(decimal refund, string approvedBy, string? storeCreditOff, Customer? customer)
    {
        Refund = refund;
        StoreCreditOff = storeCreditOff;
        // A null customer gives an empty name here, only when store credit is open.
        Message = $"{approvedBy} approved {Money.Format(refund)} back on a return with no receipt. The admin chooses how it goes back: C cash from the drawer, or K store credit onto " +
            (storeCreditOff is null ? $"{customer?.Name}'s account." : "a customer's account (not possible here - see below).");
    }

    public override string Title => "How does the money go back? (the admin chooses)";

    public decimal Refund { get; }

    public string Message { get; }

    /// <summary>Why store credit is not possible here, or null when either way is open.</summary>
    public string? StoreCreditOff { get; }

    /// <summary>Null until the admin chooses (or cancels); the approved choice otherwise.</summary>
    public NoReceiptRefund? Choice { get; private set; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("C", "Cash", new RelayCommand(() => Take(NoReceiptRefund.Cash)), RailTone.Positive)
        {
            Help = "The money goes back in cash: the drawer opens.",
        },
        new("K", "Store credit", new RelayCommand(() => Take(NoReceiptRefund.StoreCredit),
                () => StoreCreditOff is null), RailTone.Positive)
        {
            Help = "The money goes onto the customer's store credit, to spend later (store credit on, a customer named on the return).",
        },
        new("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal)
        {
            Help = "Neither: nothing is recorded and nothing given back.",
        },
    ];

    /// <summary>
    /// Rechecked here because the command can still be invoked directly while store credit is off;
    /// that attempt records nothing and leaves the dialog open.
    /// </summary>
    private void Take(NoReceiptRefund choice)
    {
        if (choice == NoReceiptRefund.StoreCredit && StoreCreditOff is not null)
        {
            return;
        }

        // The choice is set before Close so the caller reads it on close; Esc leaves it null.
        Choice = choice;
        Close(true);
    }
}
