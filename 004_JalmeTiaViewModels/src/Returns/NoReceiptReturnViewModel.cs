using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.ViewModels.Returns;

/// <summary>
/// A return whose sale could not be found: the vendor the goods came from, the item's type,
/// what it is, how many and what each sold for, and why there is no receipt. The refund is
/// priced first, then approved with the admin PIN, and the admin chooses cash back or store
/// credit onto the customer named here.
/// </summary>
public sealed partial class NoReceiptReturnViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly FeedbackSounds _sounds;
    private readonly string _searched;

    /// <param name="searched">What the store search was given before the sale was given up on.</param>
    /// <param name="words">The words searched for: what is coming back.</param>
    /// <param name="amount">The amount searched for: what each sold for.</param>
    public NoReceiptReturnViewModel(RegisterServices services, string searched, string words, decimal? amount,
        FeedbackSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;
        _sounds = sounds ?? FeedbackSounds.None;
        _searched = searched ?? string.Empty;
        Description = (words ?? string.Empty).Trim();
        PriceText = amount is { } price ? Money.Format(price) : string.Empty;
        RecordCommand = new AsyncRelayCommand(RecordAsync, () => ReturnSale is null && !IsBusy);
        VendorLookupCommand = new AsyncRelayCommand(() => PickAsync("Vendor lookup (F3)", ("Code", "Vendor", "Booth"),
            q => VendorSearch.Find(_s, q).Select(d => new LookupRow(d, d.Code, d.Name, d.Booth ?? string.Empty, Dimmed: !d.Active)),
            DealerCode, picked => DealerCode = ((Dealer)picked).Code), () => ReturnSale is null && !IsBusy);
        TypeLookupCommand = new AsyncRelayCommand(() => PickAsync("Type lookup (F4)", ("Type", "Name", string.Empty),
            q => _s.ItemTypes.All().Where(t => t.Active && t.Matches(q)).Select(t => new LookupRow(t, t.Code, t.Name, string.Empty)),
            TypeCode, picked => TypeCode = ((ItemType)picked).Code), () => ReturnSale is null && !IsBusy);
        CustomerLookupCommand = new AsyncRelayCommand(() => PickAsync("Customer lookup (F5)", ("No.", "Customer", "Tax ID / phone"),
            q => _s.Customers.Search(q).Select(c => new LookupRow(c, c.Id, c.Name, SaleViewModel.CustomerDetail(c))),
            string.Empty, picked => Customer = (Customer)picked), () => ReturnSale is null && !IsBusy);
        PrintCommand = new AsyncRelayCommand(PrintAsync, () => ReturnSale is not null && !IsBusy);
        Message = $"The sale was not found ({_searched}). Name the vendor (F3), the type (F4), what is coming back, how many and what each sold for, and why there is no receipt; F9 asks the admin PIN.";
    }

    public override string Title => "Return with no receipt";

    [ObservableProperty] public partial string DealerCode { get; set; } = string.Empty;
    [ObservableProperty] public partial string TypeCode { get; set; } = string.Empty;
    [ObservableProperty] public partial string Description { get; set; }
    [ObservableProperty] public partial string QuantityText { get; set; } = "1";
    [ObservableProperty] public partial string PriceText { get; set; }

    /// <summary>Why there is no receipt; kept with the approval.</summary>
    [ObservableProperty] public partial string Reason { get; set; } = string.Empty;

    /// <summary>Who the goods are from, when named: store credit goes onto their account.</summary>
    [ObservableProperty] public partial Customer? Customer { get; private set; }

    [ObservableProperty] public partial string Message { get; private set; }
    [ObservableProperty] public partial PaymentMessageKind MessageKind { get; private set; }
    [ObservableProperty] public partial bool IsBusy { get; private set; }

    /// <summary>The return as recorded, once it is.</summary>
    [ObservableProperty] public partial CompletedSale? ReturnSale { get; private set; }

    [ObservableProperty] public partial string ReceiptPreview { get; private set; } = string.Empty;

    public IAsyncRelayCommand RecordCommand { get; }
    public IAsyncRelayCommand VendorLookupCommand { get; }
    public IAsyncRelayCommand TypeLookupCommand { get; }
    public IAsyncRelayCommand CustomerLookupCommand { get; }
    public IAsyncRelayCommand PrintCommand { get; }

    /// <summary>What goes back for what is typed, or why nothing can be worked out yet.</summary>
    public string RefundText => Priced() is ({ } work, null) ? Money.Format(work.RefundDue) + " back" : Priced().Problem ?? string.Empty;

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F9", "Approve and give back", RecordCommand, RailTone.Primary)
        {
            Help = "Asks the admin PIN; the admin then chooses cash back from the drawer or store credit onto the customer's account. The return is recorded and its slip prints.",
        },
        new RailAction("F3", "Vendor", VendorLookupCommand) { Help = "Finds the vendor the goods came from." },
        new RailAction("F4", "Type", TypeLookupCommand) { Help = "Finds the item's type." },
        new RailAction("F5", "Customer", CustomerLookupCommand) { Help = "Names the customer: store credit goes onto their account." },
        new RailAction("Alt+P", "Return slip again", PrintCommand) { Help = "Prints the return slip again." },
        new RailAction("Esc", "Close", new RelayCommand(() => Close(ReturnSale is not null), () => !IsBusy))
        {
            Help = "Closes the screen. Nothing is recorded unless F9 finished it.",
        },
    ];

    /// <summary>The refund line as typed, priced; or the first thing missing.</summary>
    private (NoReceiptReturn? Work, string? Problem) Priced()
    {
        var vendor = _s.Dealers.Find(DealerCode.Trim());
        var type = string.IsNullOrWhiteSpace(TypeCode) ? null : _s.ItemTypes.Find(TypeCode.Trim());
        if (!NumberText.TryInt(QuantityText, out var quantity)) return (null, $"How many are coming back: 1 to {NoReceiptReturn.MostPieces}.");
        if (!NumberText.TryDecimal(PriceText, out var price)) return (null, "Type what each sold for, in dollars and cents.");
        var problem = NoReceiptReturn.Problem(vendor, type, !string.IsNullOrWhiteSpace(TypeCode),
            _s.ItemTypes.All().Any(t => t.Active), Description, quantity, price);
        if (problem is not null) return (null, problem);
        try
        {
            return (NoReceiptReturn.Work(TaxSetup.Resolve(_s.Settings.Store.Tax), vendor!.Code, type, Description.Trim(), quantity, price, _s.Clock.Now), null);
        }
        catch (InvalidOperationException taxProblem)
        {
            return (null, taxProblem.Message);
        }
    }

    private async Task PickAsync(string title, (string, string, string) columns, Func<string, IEnumerable<LookupRow>> search,
        string query, Action<object> take)
    {
        var lookup = new LookupViewModel(title, columns, search, query.Trim());
        if (await _s.Dialogs.ShowAsync(lookup) && lookup.SelectedValue is { } picked) take(picked);
        OnPropertyChanged(nameof(RefundText));
    }

    private void Refused(string message)
    {
        Message = message;
        MessageKind = PaymentMessageKind.Problem;
        _sounds.Play(SoundCue.Error);
    }

    private async Task RecordAsync()
    {
        var (work, problem) = Priced();
        problem ??= NoReceiptReturn.ReasonProblem(Reason) ?? _s.Standing.ForNewWork?.Describe(null);
        if (problem is not null || work is null) { Refused(problem ?? string.Empty); return; }
        IsBusy = true;
        try
        {
            var auth = await _s.Authorization.RequireAsync(Permission.NoReceiptReturn,
                $"Return with no receipt: {Money.Format(work.RefundDue)} back for {work.Line.DealerCode} {work.Line.Description} - {Reason.Trim()}");
            if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
            var storeCreditOff = !_s.Settings.Store.AllowStoreCredit ? "Store credit is off for this company (Settings > Features)."
                : Customer is null ? "No customer is named on the return (F5 names one)." : null;
            var choice = new NoReceiptRefundChoiceViewModel(work.RefundDue, auth.Operator.Name, storeCreditOff, Customer);
            if (!await _s.Dialogs.ShowAsync(choice) || choice.Choice is not { } how)
            {
                Refused("Nothing was recorded and nothing given back.");
                return;
            }
            var approval = new NoReceiptApproval(auth.Operator, auth.AdminPinEntered, Reason.Trim(), how) { Searched = _searched };
            try
            {
                ReturnSale = _s.Sales.CompleteNoReceiptReturn(work, approval, Customer, _s.Clock.Now,
                    _s.Settings.Station.StationName, _s.Authorization.CurrentOperator);
            }
            catch (InvalidOperationException notRecorded)
            {
                Refused(notRecorded.Message);
                return;
            }
            _s.Log.Write("Sale", $"return with no receipt {ReturnSale.Number}: {Money.Format(work.RefundDue)} back, {approval.Summary}; searched first: {_searched}");
            ReceiptPreview = _s.AsPrinted(ReceiptBuilder.Build(ReturnSale, _s.Settings.Store, _s.ReceiptWidth));
            Message = $"Return {ReturnSale.Number} done: {Money.Format(work.RefundDue)} back " +
                (how == NoReceiptRefund.Cash ? "in cash." : $"onto {Customer?.Name}'s store credit.");
            MessageKind = PaymentMessageKind.Success;
            _sounds.Play(SoundCue.SaleComplete);
            // The return is saved already: a drawer that does not open is only said.
            if (how == NoReceiptRefund.Cash
                && await SafeDrawer.OpenAsync(_s.Devices.CashDrawer, new DrawerRequest("return", ReturnSale.Number.ToString())) is { Succeeded: false } drawer)
                Message += " The drawer did not open: " + drawer.Message;
        }
        finally { IsBusy = false; }
        await PrintAsync();
    }

    private async Task PrintAsync()
    {
        if (ReturnSale is null) return;
        var result = await _s.Devices.ReceiptPrinter.PrintAsync(ReceiptBuilder.Build(ReturnSale, _s.Settings.Store, _s.ReceiptWidth));
        if (!result.Succeeded) Refused(Message + " The slip did not print: " + result.Message + " Alt-P tries again.");
    }

    partial void OnDealerCodeChanged(string value) => OnPropertyChanged(nameof(RefundText));
    partial void OnTypeCodeChanged(string value) => OnPropertyChanged(nameof(RefundText));
    partial void OnDescriptionChanged(string value) => OnPropertyChanged(nameof(RefundText));
    partial void OnQuantityTextChanged(string value) => OnPropertyChanged(nameof(RefundText));
    partial void OnPriceTextChanged(string value) => OnPropertyChanged(nameof(RefundText));
    partial void OnIsBusyChanged(bool value) => RefreshActions();
    partial void OnReturnSaleChanged(CompletedSale? value) => RefreshActions();
}
