using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core;
using JalmeTia.Core.Returns;

namespace JalmeTia.ViewModels.Returns
{
    /// <summary>One line of the audit, for the return form to type a count
    /// against. The quantity and the amount are everything known about it: a
    /// line that says only "charity" or "discount" names no item, so there is
    /// no inventory number to put against the return.</summary>
    public sealed partial class ReturnLineViewModel : ObservableObject
    {
        public ReturnLineViewModel(ReturnableLine line) => Line = line;

        public ReturnableLine Line { get; }

        public string DealerCode => Line.DealerCode;

        /// <summary>Said when a reassignment moved the line, so the refund
        /// goes where the sticker went, not where the line was first booked.</summary>
        public string DealerNote => Line.WasReassigned ? $"was {Line.Line.DealerCode}" : string.Empty;
        public string Description => Line.Description;

        /// <summary>Said so a return knows which price the refund is.</summary>
        public string EditedNote => Line.WasEdited ? "edited" : string.Empty;
        /// <summary>
        /// A line with no inventory number or type shows blank rather than null.
        /// </summary>
        public string InventoryNumber => Line.InventoryNumber ?? string.Empty;
        public string TypeCode => Line.TypeCode ?? string.Empty;
        /// <summary>
        /// The "sale " prefix marks a discount the dealer gave, as distinct from any other discount
        /// on the line.
        /// </summary>
        public string DiscountText => (Line.Line.DiscountIsDealerSale ? "sale " : string.Empty) + Line.Line.DiscountText;
        /// <summary>
        /// Sold and Returned are read from the line as it was loaded, so they change only when a
        /// new view model is built.
        /// </summary>
        public int Sold => Line.Line.Quantity;
        public int Returned => Line.Returned;
        public string AmountText => Money.Format(Line.Line.Amount);

        /// <summary>What this return refunds, until the seller changes it.</summary>
        [ObservableProperty]
        private int _returnQuantity;

        /// <summary>What the seller keys against the line, kept as typed so a
        /// refund that cannot be made can be said without losing the keying:
        /// a number typed is remembered, not clamped, and the screen says what
        /// about it no longer works.</summary>
        [ObservableProperty]
        private string _refundText = string.Empty;

        /// <summary>Nothing left of it to bring back.</summary>
        public bool AllBack => Line.Remaining == 0;
    }
}
