using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Returns;

/// <summary>
/// Correct the details printed on one line of a completed sale, without changing a number.
/// </summary>
public sealed partial class EditDetailsViewModel : DialogViewModel
{
    private readonly Func<string, ItemType?> _findType;

    private readonly CompletedSale _sale;
    private readonly ReturnableLine _line;
    private readonly string _defaultTaxCode;

    /// <summary>
    /// <paramref name="taxCodeName"/> turns a Tax Code id into the words shown to the operator;
    /// without it the id itself is shown.
    /// </summary>
    public EditDetailsViewModel(CompletedSale sale, ReturnableLine line, bool dealerFieldShown,
        string numberText, bool inventoryNumberShown = false, bool typeShown = false,
        Func<string, ItemType?>? findType = null, string defaultTaxCode = "",
        Func<string, string>? taxCodeName = null, string? dealerFieldLabel = null)
    {
        // Set before the null checks, so a blank or padded label becomes "Dealer" or the trimmed
        // word either way.
        DealerFieldLabel = string.IsNullOrWhiteSpace(dealerFieldLabel) ? "Dealer" : dealerFieldLabel.Trim();
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(line);
        _sale = sale;
        _line = line;
        // Optional: a caller that cannot look up an item type is simply shown no Type field.
        _findType = findType ?? (_ => null);
        _defaultTaxCode = defaultTaxCode;
        // Shown when the caller asks for it, even when the sale line named no dealer field,
        // so one can be given.
        DealerFieldShown = dealerFieldShown || line.DealerField != null;
        InventoryNumberShown = inventoryNumberShown || line.InventoryNumber != null;
        // Needs the caller's real lookup, not the fallback, since without it a typed code could
        // never resolve to an item type.
        TypeShown = findType != null && (typeShown || line.TypeCode != null);
        NumberText = numberText;
        Description = line.Description;
        DealerField = line.DealerField ?? string.Empty;
        InventoryNumber = line.InventoryNumber ?? string.Empty;
        TypeCode = line.TypeCode ?? string.Empty;
        // Read once here, so the rule line shows the tax code the sale already printed, not one
        // chosen later.
        var taxCodeId = SaleCorrection.TaxCodeOf(sale, line.Line, defaultTaxCode);
        // The rule names the printed tax code so the operator sees why the list is short.
        TaxCodeText = $"Tax Code {(taxCodeName ?? (id => id))(taxCodeId)}: the Type changes only to one with the same Tax Code.";
    }

    public bool InventoryNumberShown { get; }

    [ObservableProperty]
    public partial string InventoryNumber { get; set; }

    public bool TypeShown { get; }

    /// <summary>
    /// What the operator typed; empty or the code already on the line means no change.
    /// </summary>
    [ObservableProperty]
    public partial string TypeCode { get; set; }

    public string TaxCodeText { get; }

    /// <summary>
    /// The chosen replacement, trimmed and upper-cased, or null when the Type value is
    /// unchanged: the seam recomputes the line's tax with it.
    /// </summary>
    public string? NewType => TypeShown
        && !string.Equals(TypeCode.Trim(), _line.TypeCode ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            ? TypeCode.Trim().ToUpperInvariant()
            : null;

    /// <summary>
    /// Null both when the Type is unchanged and when the typed code is not found; OnAccepting
    /// leaves the second case to TypeProblem.
    /// </summary>
    public ItemType? NewItemType => NewType is { } code ? _findType(code) : null;

    public string NumberText { get; }

    public override string Title => "Edit details - invoice " + NumberText;

    /// <summary>
    /// Quantity uses the invariant culture so it reads the same on every till.
    /// </summary>
    public string LineText =>
        $"{_line.Line.Quantity.ToString(CultureInfo.InvariantCulture)} @ {Money.Format(_line.Line.UnitPrice)} = {Money.Format(_line.Line.Amount)}, {_line.DealerCode} - the vendor, amounts, tax and Tax Code stay as they are.";

    public bool DealerFieldShown { get; }

    /// <summary>
    /// The business name of the sale line's dealer field: "Dealer" unless the caller passes
    /// its own word.
    /// </summary>
    public string DealerFieldLabel { get; }

    [ObservableProperty]
    public partial string Description { get; set; }

    [ObservableProperty]
    public partial string DealerField { get; set; }

    /// <summary>Why the details were changed; blank means no reason recorded.</summary>
    [ObservableProperty]
    public partial string Reason { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? Problem { get; set; }

    /// <summary>
    /// Each changed text as (field, previous, new); the header and tax cannot change here.
    /// </summary>
    public IReadOnlyList<(SaleDetail Field, string Previous, string New)> Changes()
    {
        var changes = new List<(SaleDetail, string, string)>();
        if (SaleCorrection.Differs(SaleDetail.Description, _line.Description, Description))
        {
            changes.Add((SaleDetail.Description, _line.Description, Description));
        }

        if (DealerFieldShown && SaleCorrection.Differs(SaleDetail.DealerField, _line.DealerField, DealerField))
        {
            changes.Add((SaleDetail.DealerField, _line.DealerField, DealerField));
        }

        if (InventoryNumberShown
            && SaleCorrection.Differs(SaleDetail.InventoryNumber, _line.InventoryNumber, InventoryNumber))
        {
            changes.Add((SaleDetail.InventoryNumber, _line.InventoryNumber, InventoryNumber));
        }

        return changes;
    }

    protected override string AcceptLabel => "Save";

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Enter", AcceptLabel, new RelayCommand(Accept), RailTone.Primary),
        new("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal),
    ];

    /// <summary>
    /// Any edit clears the last refusal so a stale message never sits beside corrected text.
    /// </summary>
    partial void OnInventoryNumberChanged(string value) => Problem = null;

    partial void OnTypeCodeChanged(string value) => Problem = null;

    partial void OnDescriptionChanged(string value) => Problem = null;

    partial void OnDealerFieldChanged(string value) => Problem = null;

    partial void OnReasonChanged(string value) => Problem = null;

    protected override bool OnAccepting()
    {
        // Checked in order: nothing changed, then card numbers in the reason and new texts, then
        // the first field problem, then the Type; only the first problem found is shown.
        var changes = Changes();
        var typeChanged = NewType is not null;
        Problem = changes.Count == 0 && !typeChanged ? "Nothing has changed."
            // The reason and every changed text are checked for card numbers; the Type value
            // is checked on its own below.
            : CardNumberFilter.RefusalFor([Reason, .. changes.Select(c => c.New)])
                is { } refusal ? refusal
            : changes.Select(change => SaleCorrection.EditProblem(_sale, _line.Line.Id, change.Field, change.Previous, change.New))
                .FirstOrDefault(p => p is not null)
            ?? (NewType is not null ? SaleCorrection.TypeProblem(_sale, _line.Line.Id, _line.TypeCode, TypeCode, NewItemType, _defaultTaxCode) : null);
        // The dialog accepts only when every check found no problem.
        return Problem is null;
    }
}
