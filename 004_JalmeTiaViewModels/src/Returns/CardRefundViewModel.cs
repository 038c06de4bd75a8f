using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;

namespace JalmeTia.ViewModels.Returns
{
    /// <summary>One card that was swiped on the sale, for the return form to
    /// refund: the number that is text on the cardholder slip, and the amount
    /// to carry back. The amount is keyed, not derived, because what has been
    /// refunded on a card before is not recorded - the only record of the
    /// first going back is that one you have already typed, and it is not on
    /// the bill. Nothing bridges a sequential terminal: the refund goes
    /// through it, and the result comes back by hand.</summary>
    public sealed partial class CardRefundViewModel : ObservableObject
    {
        public CardRefundViewModel(CardRefundable card, decimal amount)
        {
            Card = card;
            // The suggested amount is formatted into text and from then on is only what the seller
            // types; nothing here checks it against the refundable amount.
            AmountText = Core.Money.Format(amount);
        }

        public CardRefundable Card { get; }

        /// <summary>
        /// Paid and the refundable amount are shown together so the seller can key a partial refund
        /// without going over.
        /// </summary>
        public string Label => $"{Card.Label} (paid {Core.Money.Format(Card.Paid)}, up to {Core.Money.Format(Card.Refundable)} back)";

        /// <summary>The amount to carry back on this card, as typed.</summary>
        [ObservableProperty]
        private string _amountText;

        /// <summary>What the bank said went back, set once the refund is done -
        /// kept on the card for the machine's history, never printed for the
        /// guest. Empty while the refund is still to be made, or when it is
        /// not known (<see cref="IsRefunded"/> then still holds).</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRefunded), nameof(StatusText))]
        public partial CardPayment? Refunded { get; private set; }

        /// <summary>A card that came back with no reference to keep - a plain
        /// floor limit, a manual-entry swipe - or that was refunded on the
        /// machine with the form shut before the result was keyed: gone back
        /// all the same, not to be refunded again.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRefunded), nameof(StatusText))]
        public partial decimal? RefundedOnMachine { get; private set; }

        /// <summary>Whether this card has been refunded in full. A refund that
        /// does not take this card to its paid amount leaves it as it was -
        /// unrefunded - so it can be run again against what is still short.</summary>
        public bool IsRefunded => Refunded is not null || RefundedOnMachine is not null;

        public void WentBack(CardPayment refund)
        {
            ArgumentNullException.ThrowIfNull(refund);
            // A card takes one refund at most: once either field is set, both recording methods
            // throw rather than overwrite it.
            MustNotBeRefunded();
            Refunded = refund;
        }

        /// <summary>Records a full refund on the machine itself, made without
        /// the form ever seeing a result - when a failure after the money has
        /// gone back shut the form before it could be keyed. The amount is
        /// what the seller placed on the swipe, as the seller keyed it.</summary>
        public void WentBackOnMachine(decimal amount)
        {
            MustNotBeRefunded();
            // A refund made on the machine is kept as a bare amount, with no payment or reference,
            // and still counts as refunded.
            RefundedOnMachine = amount;
        }

        private void MustNotBeRefunded()
        {
            if (IsRefunded)
            {
                throw new InvalidOperationException(
                    $"{Card.Label} is refunded already ({StatusText}): it is not refunded again.");
            }
        }

        /// <summary>The card's side of the refund: what it has come back as, or
        /// that it had none to give.</summary>
        public string StatusText => Refunded is { } done
            ? done.HasReference
                ? $"refunded, ref {done.ProcessorReference}"
                : "refunded, as the terminal shows (its reference not known)"
            : RefundedOnMachine is not null
                ? "refunded on the card machine"
                : string.Empty;
    }
}
