using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// Editing one invoice line: description, quantity, price and discount. The line may also be
/// deleted instead.
/// </summary>
public sealed partial class EditLineViewModel : DialogViewModel
{
    private readonly LineDiscountMode _discountMode;

    /// <summary>
    /// The default mode is PercentOnly when the caller passes none.
    /// </summary>
    public EditLineViewModel(InvoiceLine line, LineDiscountMode discountMode = LineDiscountMode.PercentOnly)
    {
        _discountMode = discountMode;
        Original = line;
        Description = line.Description;
        QuantityText = line.Quantity.ToString(CultureInfo.InvariantCulture);
        PriceText = Money.Format(line.UnitPrice);
        // A line with a dollar discount is shown in dollars, so it parses back into the off amount
        // rather than a percent.
        DiscountText = line.HasDollarDiscount
            ? NumberText.Dollars(line.DiscountOff)
            : NumberText.Percent(line.DiscountPercent);
    }

    /// <summary>
    /// TrimEnd drops the trailing space left when TypeCode is null or empty.
    /// </summary>
    public override string Title => ("Edit line - " + Original.DealerCode + " " + Original.TypeCode).TrimEnd();

    /// <summary>The line being edited; left untouched by the dialog.</summary>
    public InvoiceLine Original { get; }

    public string DealerCode => Original.DealerCode;

    /// <summary>
    /// A null TypeCode is shown as an empty string so bindings never receive null.
    /// </summary>
    public string TypeCode => Original.TypeCode ?? string.Empty;

    [ObservableProperty]
    private string description;

    [ObservableProperty]
    private string quantityText;

    [ObservableProperty]
    private string priceText;

    [ObservableProperty]
    private string discountText;

    [ObservableProperty]
    private string? problem;

    /// <summary>Whether the line was deleted rather than changed.</summary>
    public bool Deleted { get; private set; }

    /// <summary>The revised line; set once the edit is accepted.</summary>
    public InvoiceLine? Edited { get; private set; }

    protected override string AcceptLabel => "Save line";

    /// <inheritdoc/>
    protected override IReadOnlyList<RailAction> BuildActions() => new[]
    {
        new RailAction("Enter", AcceptLabel, new RelayCommand(Accept), RailTone.Primary),
        new RailAction("Alt+D", "Delete line", new RelayCommand(Delete), RailTone.Danger),
        new RailAction("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal),
    };

    /// <summary>Removes the line from the sale rather than revising it.</summary>
    public void Delete()
    {
        // Set before closing so the caller sees Deleted when the dialog returns. Edited stays null
        // on this path.
        Deleted = true;
        Close(true);
    }

    /// <inheritdoc/>
    protected override bool OnAccepting()
    {
        // Quantity is checked on its own so the message names the field; price and discount share
        // one message.
        if (!NumberText.TryInt(QuantityText, out int quantity))
        {
            Problem = "Quantity must be a whole number.";
            return false;
        }
        if (!NumberText.TryDecimal(PriceText, out decimal price)
            || !NumberText.TryDiscount(DiscountText, out decimal percent, out decimal off))
        {
            Problem = "Price and discount must be numbers (a discount in dollars with a $ first).";
            return false;
        }

        // No card number on the till - checked before anything else is read.
        Problem = CardNumberFilter.RefusalFor(Description)
            ?? InvoiceLine.Validate(Original.DealerCode, Description, quantity, price, percent)
            ?? InvoiceLine.DiscountProblem(quantity, price, percent, off);

        // The discount rule is about entering a discount, so an unchanged line keeps what it was
        // stored with.
        bool unchanged = percent == Original.DiscountPercent && off == Original.DiscountOff;
        if (Problem is null)
        {
            // Only a changed discount is checked against the mode and the dealer's sale percent,
            // so reopening a line stored under an older rule can still be saved. The refusal text
            // is reworded from posting to saving because this dialog saves a line and posts
            // nothing.
            Problem = unchanged
                ? null
                : LineFieldSettings.DiscountRefusal(_discountMode, percent, off, Original.DealerSalePercent)?
                    .Replace("Not posted: ", "Not saved: ", System.StringComparison.Ordinal);
        }
        if (Problem is not null)
        {
            // Returning false keeps the dialog open with Problem shown and leaves Edited unset.
            return false;
        }
        // Taxable is carried over from the original because the dialog offers no field for it.
        Edited = Original.With(Description, quantity, price, percent, Original.Taxable, off);
        return true;
    }
}
