/*
 * Shows one completed sale in a dialog. The constructor stores the services and the optional
 * return callback, builds the two commands, then calls Reload. Reload gathers the corrections
 * whose invoice matches this sale and rebuilds Lines from them. It also builds HistoryText from
 * the sale's own links and any later returns and voids among completed sales, then raises change
 * notices for NumberText and Title, which read Corrections. Reprinting sets IsPrinting for the
 * length of the print. A return awaits the callback and then either closes the dialog or calls
 * Reload again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Receipts;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.ViewModels.Search;

/// <summary>One line of a sale, as the detail screen shows it: what later corrections say replaced what the
/// invoice printed, marked edited when a detail changed.</summary>
public sealed record SaleDetailLine(
    string Vendor,
    string VendorNote,
    string Type,
    string Description,
    string EditedNote,
    int Quantity,
    string Price,
    string Discount,
    string Amount)
{
    /// <summary>
    /// Set after construction with an object initializer; both default to empty, so a line built
    /// without them shows blank rather than null.
    /// </summary>
    public string InventoryNumber { get; init; } = string.Empty;
    public string VendorName { get; init; } = string.Empty;
};

/// <summary>One sale, laid out as the receipt prints it: who, when, what for, and the way it was paid. Reached
/// from a row of the store search (<see cref="SearchViewModel"/>); <c>F7</c> prints the receipt again, and
/// <c>F9</c> opens a return from this sale, or its corrections where returns are off.</summary>
public sealed partial class SaleDetailViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    /// <summary>
    /// Opens the return or correction flow for this sale; when null, F9 is left off the rail and
    /// CanReturn is false.
    /// </summary>
    private readonly Func<CompletedSale, Task>? _returnFrom;
    /// <summary>
    /// When true, a finished return closes this dialog with a true result instead of reloading it.
    /// </summary>
    private readonly bool _closeOnReturn;

    [ObservableProperty] public partial string HistoryText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;
    [ObservableProperty] public partial PaymentMessageKind MessageKind { get; private set; }
    [ObservableProperty] public partial bool IsPrinting { get; private set; }

    /// <summary>
    /// Set only by Reload; NumberText, the line rendering and the reprint all read this list.
    /// </summary>
    public IReadOnlyList<SaleCorrection> Corrections { get; private set; } = [];
    public ObservableCollection<SaleDetailLine> Lines { get; } = new();

    public SaleDetailViewModel(RegisterServices services, CompletedSale sale,
        Func<CompletedSale, Task>? returnFrom = null, bool closeOnReturn = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(sale);

        _s = services;
        Sale = sale;
        _returnFrom = returnFrom;
        _closeOnReturn = closeOnReturn;

        // Reprint is offered only while no print is running; OnIsPrintingChanged refreshes the
        // rail when that flag flips.
        ReprintCommand = new AsyncRelayCommand(ReprintAsync, () => !IsPrinting);
        ReturnCommand = new AsyncRelayCommand(ReturnAsync, CanReturn);
        // Runs in the constructor so Lines, Corrections and HistoryText are filled before the view
        // first binds.
        Reload();

        // Where the register can only look, the sale can still be looked at and printed, and a return is
        // made on a register that can sell.
        if (_returnFrom != null && !sale.IsReturn)
        {
            // The notice appears only when a return callback exists and the sale is not itself a
            // return; CanReturn checks IsReadOnly separately.
            var cause = _s.Standing.Current;
            if (cause != null)
            {
                Message = cause.Describe() + " It can look and print; a return is made on a register that can sell.";
                MessageKind = PaymentMessageKind.Problem;
            }
        }
    }

    public CompletedSale Sale { get; }

    /// <summary>The number as it reads now: marked EDITED where detail corrections changed it as printed.</summary>
    public string NumberText => SaleCorrection.NumberText(Sale.Number, Corrections);

    /// <summary>
    /// The void test comes first, so a sale flagged both void and return is titled Void.
    /// </summary>
    public override string Title => Sale.IsVoid ? "Void " + NumberText
        : Sale.IsReturn ? "Return " + NumberText
        : "Invoice " + NumberText;

    /// <summary>
    /// Changes only F9's label, tone and help; the same callback runs either way.
    /// </summary>
    public bool ReturnsAllowed => _s.Settings.Store.AllowReturns;

    public IAsyncRelayCommand ReprintCommand { get; }
    public IAsyncRelayCommand ReturnCommand { get; }

    /// <summary>
    /// The F9 entry is spread in from a one-item array, or from an empty one when there is no
    /// return callback.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F7", "Print receipt again", ReprintCommand)
        {
            Help = "Prints this sale's receipt again, as it reads now - marked EDITED, with the E on its number, once a detail was edited.",
        },
        .. _returnFrom == null ? [] : new[]
        {
            new RailAction("F9", ReturnsAllowed ? "Return from this sale" : "Correct this sale", ReturnCommand,
                ReturnsAllowed ? RailTone.Normal : RailTone.Muted)
            {
                Help = ReturnsAllowed
                    ? "Opens the returns screen on this sale (Ctrl-E's): choose what comes back and give the money back the way it came."
                    : "Opens the corrections screen on this sale (Ctrl-E's): a line on the wrong vendor, or its details. Returns are off for this company.",
            },
        },
        new RailAction("Esc", "Close", new RelayCommand(() => Close(false)))
        {
            Help = "Back to the store search.",
        },
    ];

    /// <summary>The way the sale read as the store closed it: what it was, when, on which station, by whom and
    /// for whom.</summary>
    public string HeaderText => (Sale.IsVoid ? "Voided" : Sale.IsReturn ? "Refunded" : "Sold") +
                         " " + Sale.CompletedAt.LocalDateTime.ToString("ddd dd MMM yyyy h:mm tt",
                             CultureInfo.InvariantCulture) +
                         " on " + Sale.StationName +
                         (Sale.Cashier is { } by ? " by " + by.Name : string.Empty) + "." +
                         (Sale.Customer is { } who ? " Customer: " + who.Name + "." : string.Empty);

    /// <summary>The sale's totals, one figure a line.</summary>
    public string FiguresText
    {
        get
        {
            var totals = Sale.Totals;
            // Subtotal, tax and total always appear; the discount and gift-card lines appear only
            // when nonzero, and tax reads "Tax exempt" instead of an amount for an exempt sale.
            var figures = new List<string> { "Subtotal " + Money.Format(totals.Subtotal) };
            if (totals.StoreDiscount != 0)
                figures.Add("Store discount -" + Money.Format(totals.StoreDiscount));
            if (totals.CashDiscount != 0)
                figures.Add((Sale.CashDiscount?.Label ?? "Cash discount") + " " + Money.Format(-totals.CashDiscount));
            figures.Add(Sale.TaxExempt ? "Tax exempt" : "Tax " + Money.Format(totals.Tax));
            if (totals.GiftCards != 0)
                figures.Add("Gift cards " + Money.Format(totals.GiftCards));
            // For a return the total is negated, so a stored total of -25 reaches Money.Format as
            // 25 under REFUND.
            figures.Add(Sale.IsReturn ? "REFUND " + Money.Format(-totals.Total) : "TOTAL " + Money.Format(totals.Total));
            return string.Join(Environment.NewLine, figures);
        }
    }

    /// <summary>
    /// The change clause is added only when ChangeDue is above zero.
    /// </summary>
    public string PaidText => (Sale.IsReturn ? "Given back: " : "Paid: ") + SaleText.Paid(Sale) +
        (Sale.ChangeDue > 0 ? "; change " + Money.Format(Sale.ChangeDue) : string.Empty) + ".";

    /// <summary>
    /// False when there is no callback, when this sale is itself a return, or when the register
    /// standing is read-only.
    /// </summary>
    private bool CanReturn() => _returnFrom != null && !Sale.IsReturn && !_s.Standing.IsReadOnly;

    private void Reload()
    {
        var found = new List<SaleCorrection>();
        found.AddRange(_s.Corrections.All().Where(c => c.Invoice == Sale.Number));
        // A fresh list is assigned on each reload, so the list from an earlier reload is left as
        // it was.
        Corrections = new List<SaleCorrection>(found);

        // Cleared and refilled in place, so views bound to the collection see the change.
        Lines.Clear();
        foreach (var line in Sale.Lines)
        {
            // A sale's lines read as later corrections left them, marked edited where a detail changed; a
            // return's own lines read as they were rung.
            var vendor = Sale.IsReturn ? line.DealerCode : SaleCorrection.DealerOf(line, Corrections);
            var description = Sale.IsReturn ? line.Description : SaleCorrection.DescriptionOf(line, Corrections);
            var type = (Sale.IsReturn ? line.TypeCode : SaleCorrection.TypeOf(line, Corrections)) ?? string.Empty;
            var inventoryNumber = (Sale.IsReturn ? line.InventoryNumber : SaleCorrection.InventoryNumberOf(line, Corrections)) ?? string.Empty;
            // Description (ordinal), type and inventory number are compared with the line as rung,
            // with null treated as empty. A vendor change does not count as an edit; it shows as
            // the "was" note instead. A return's values equal the originals, so its lines never
            // read edited.
            var edited = !string.Equals(description, line.Description, StringComparison.Ordinal)
                || type != (line.TypeCode ?? string.Empty)
                || inventoryNumber != (line.InventoryNumber ?? string.Empty);
            // The note stays empty when Dealer.CodeComparer finds the shown vendor equal to the
            // rung code; VendorName is looked up by the shown vendor and is blank when no dealer
            // is found.
            Lines.Add(new SaleDetailLine(vendor, Dealer.CodeComparer.Equals(vendor, line.DealerCode) ? string.Empty : "was " + line.DealerCode, type,
                description, edited ? "edited" : string.Empty, line.Quantity,
                Money.Format(line.UnitPrice),
                (line.DiscountIsDealerSale ? "sale " : string.Empty) + line.DiscountText,
                Money.Format(line.Amount)) { InventoryNumber = inventoryNumber, VendorName = _s.Dealers.Find(vendor)?.Name ?? string.Empty });
        }

        var history = new List<string>();
        // Reads as a void only when both Void and ReturnOf are set; ReturnOf alone reads as a
        // plain return.
        if (Sale.Void is { } void_ && Sale.ReturnOf is { } voided)
            history.Add("The void of invoice " + voided + ", " + void_.Summary + ".");
        else if (Sale.ReturnOf is { } counted)
            history.Add("A return of invoice " + counted + ".");
        if (Sale.NoReceipt is { } refund)
        {
            history.Add("A return with no receipt, " + refund.Summary + ".");
            if (refund.Searched.Length > 0)
                history.Add("Searched for first: " + refund.Searched + ".");
        }
        // Later sales that name this one in ReturnOf, oldest first; each total is negated to give
        // the amount sent back.
        var returned = _s.Sales.Completed.Where(s => s.ReturnOf == Sale.Number).OrderBy(s => s.CompletedAt).ToList();
        history.AddRange(returned.Select(r => r.IsVoid ? "Voided by " + r.Number + " on " +
            r.CompletedAt.LocalDateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) +
            ": " + Money.Format(-r.Totals.Total) + " back (" + SaleText.Paid(r) + ")" :
            "Return " + r.Number + " on " + r.CompletedAt.LocalDateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) +
            ": " + Money.Format(-r.Totals.Total) + " back (" + SaleText.Paid(r) + ")"));
        // Corrections come after returns in the history, and a reason is appended only when it is
        // non-empty.
        history.AddRange(Corrections.Select(c => "Correction " + c.Summary + (c.Reason.Length > 0 ? ": " + c.Reason : string.Empty)));
        HistoryText = string.Join(Environment.NewLine, history);

        // These computed properties depend on Corrections, so they are raised by hand after it is
        // replaced.
        OnPropertyChanged(nameof(NumberText));
        OnPropertyChanged(nameof(Title));
    }

    private async Task ReprintAsync()
    {
        IsPrinting = true;
        try
        {
            // The number and its E as the slip reads today: a receipt printed after a detail correction is
            // marked EDITED.
            var edited = !Sale.IsReturn && SaleCorrection.IsEdited(Sale.Number, Corrections);
            var receipt = ReceiptBuilder.Build(edited ? SaleCorrection.AsEdited(Sale, Corrections) : Sale,
                _s.Settings.Store, _s.ReceiptWidth, edited: edited);
            // A failed print is reported in Message, not thrown; the finally block clears
            // IsPrinting even if PrintAsync throws.
            var result = await _s.Devices.ReceiptPrinter.PrintAsync(receipt);
            Message = result.Succeeded
                ? "Printed the receipt of " + NumberText + " again."
                : "The receipt did not print: " + result.Message + " F7 tries again.";
            MessageKind = result.Succeeded ? PaymentMessageKind.Info : PaymentMessageKind.Problem;
        }
        finally { IsPrinting = false; }
    }

    private async Task ReturnAsync()
    {
        // Checked again here because the callback is dereferenced with the null-forgiving operator
        // below.
        if (!CanReturn())
            return;
        await _returnFrom!(Sale);
        if (_closeOnReturn)
        {
            Close(true);
            return;
        }
        // Rebuilds the history so the new return and any new corrections show without reopening
        // the dialog.
        Reload();
    }

    partial void OnIsPrintingChanged(bool value) => RefreshActions();
}
