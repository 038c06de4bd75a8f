using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;

namespace JalmeTia.ViewModels.Returns;

/// <summary>What the terminal did with one card of the refund.</summary>
public sealed partial class VoidCardViewModel : ObservableObject
{
    public VoidCardViewModel(CardRefundable card)
    {
        Card = card;
    }

    public CardRefundable Card { get; }

    /// <summary>The card, as a cashier reads it: last four, what it took.</summary>
    public string Label => Card.Label + " " + Money.Format(Card.Paid);

    /// <summary>
    /// Every listed property is read from Status, so each must be notified when it changes or bound
    /// views go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Back), nameof(Voided), nameof(BackOnMachine), nameof(HadNoAnswer), nameof(InCash), nameof(IsBack), nameof(IsSettled), nameof(StatusText))]
    public partial VoidCardStatus Status { get; private set; }

    /// <summary>The refund the terminal accepted, as it answered: its reference and amount are what
    /// the final sale references carry back by.</summary>
    public CardPayment? Back { get; private set; }

    /// <summary>Whether that refund was a void cancelling the card's own sale; the customer's
    /// statement credits either way.</summary>
    public bool Voided { get; private set; }

    /// <summary>Given back on the terminal, and without a reference to match: the cashier confirms.</summary>
    public bool BackOnMachine => Status == VoidCardStatus.BackOnMachine;

    /// <summary>The machine would not cancel it this time: a refund, failing that, covers the same ground.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool VoidRefused { get; private set; }

    /// <summary>The terminal could not be reached about it at all.</summary>
    public bool HadNoAnswer => Status == VoidCardStatus.NoAnswer;

    /// <summary>No terminal will give it back: its money goes back in cash.</summary>
    public bool InCash => Status == VoidCardStatus.InCash;

    /// <summary>This attempt did not take, but another may: the card is offered again.</summary>
    [ObservableProperty]
    public partial bool AttemptFailed { get; private set; }

    /// <summary>It is on its way back: whether by refund or void, it is settled.</summary>
    public bool IsBack => Status is VoidCardStatus.Back or VoidCardStatus.BackOnMachine;

    /// <summary>Nothing else will be done about it.</summary>
    public bool IsSettled => IsBack || InCash;

    /// <summary>
    /// Back without a payment, Open and NoAnswer-free states fall to the last arm, which is empty
    /// unless the void was refused.
    /// </summary>
    public string StatusText => Status switch
    {
        VoidCardStatus.Back when Back is { } payment =>
            Voided ? "voided, ref " + payment.ProcessorReference
                : payment.HasReference ? "refunded, ref " + payment.ProcessorReference
                    : "refunded, as the terminal shows (its reference not known)",
        VoidCardStatus.BackOnMachine => "given back on the card machine",
        VoidCardStatus.InCash => "goes back in cash",
        VoidCardStatus.NoAnswer => "no answer from the terminal - check it",
        _ => VoidRefused ? "the terminal would not void it: F9 refunds it instead" : string.Empty,
    };

    /// <summary>The terminal accepted the refund or the void.</summary>
    public void WentBack(CardPayment payment, bool voided)
    {
        ArgumentNullException.ThrowIfNull(payment);
        // Back and Voided are set once; a second refund to a settled card throws here rather than
        // overwrite the reference the final sale carries back by.
        MustNotBeSettled();
        Back = payment;
        Voided = voided;
        // Status is set last, so when its change notifies Back, Voided and StatusText, they
        // already hold the new payment.
        Status = VoidCardStatus.Back;
    }

    /// <summary>Given back on the terminal itself, to a refund the till never saw.</summary>
    public void WentBackOnMachine()
    {
        MustNotBeSettled();
        Status = VoidCardStatus.BackOnMachine;
    }

    /// <summary>No answer: it may be back, it may not, so it is not ours for the cashier to say.</summary>
    public void GotNoAnswer()
    {
        // NoAnswer is not settled, so a later answer can still move the card to Back or
        // BackOnMachine, or NothingMoved can reopen it.
        MustNotBeSettled();
        Status = VoidCardStatus.NoAnswer;
    }

    /// <summary>After no answer, nothing moved after all: the card is open again.</summary>
    public void NothingMoved()
    {
        // Only a card left waiting on no answer is reopened; on any other status this does
        // nothing, so a card already back or in cash stays as it is.
        if (Status == VoidCardStatus.NoAnswer)
        {
            Status = VoidCardStatus.Open;
        }
    }

    /// <summary>A void is not allowed: a refund is offered for it instead.</summary>
    public void VoidWasRefused()
    {
        MustNotBeSettled();
        VoidRefused = true;
    }

    /// <summary>This attempt did not take: nothing is asserted about the card.</summary>
    public void Failed()
    {
        MustNotBeSettled();
        // A failed attempt is only flagged on an open card; after no answer the card stays
        // unresolved rather than offered again.
        if (Status == VoidCardStatus.Open)
        {
            AttemptFailed = true;
        }
    }

    /// <summary>F12: this card's money goes back in cash.</summary>
    /// <exception cref="InvalidOperationException">The card is no longer open.</exception>
    public void GoesBackInCash()
    {
        if (Status != VoidCardStatus.Open)
        {
            // StatusText names what the card already is, so the cashier sees why cash is refused.
            throw new InvalidOperationException(Card.Label + " cannot go back in cash: " + StatusText + ".");
        }

        Status = VoidCardStatus.InCash;
    }

    private void MustNotBeSettled()
    {
        // Back, BackOnMachine and InCash count as settled; Open and NoAnswer do not.
        if (IsSettled)
        {
            throw new InvalidOperationException(Card.Label + " is settled already (" + StatusText + "): nothing more is done to it.");
        }
    }
}
