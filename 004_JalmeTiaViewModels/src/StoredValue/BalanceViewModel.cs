using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Sync;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.StoredValue;

/// <summary>Reads what a card or a store credit holds. F7 prints that on a balance slip for the
/// customer to take away; it prints from a closed store too, because a card holder can ask after the
/// blind has come down. The balance is read again when this opens: nothing here takes the money.</summary>
public sealed partial class BalanceViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly string _spent = string.Empty;

    [ObservableProperty] public partial string PrintStatus { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool PrintFailed { get; private set; }
    [ObservableProperty] public partial bool IsPrinting { get; private set; }
    [ObservableProperty] public partial string SlipPreview { get; private set; } = string.Empty;

    public BalanceViewModel(RegisterServices services, StoredValueRef account)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(account);
        _s = services;
        Account = account;
        Balance = services.StoredValueBook.Balance(account.AccountId);
        // Store credit counts as on record without asking the book; only a gift card is looked up,
        // so only a gift card can show the "not on record" message.
        OnRecord = account.Kind != StoredValueKind.GiftCard || services.StoredValueBook.OnRecord(account.AccountId);
        // The overdraw wording is worked out once here, only for a balance below zero, so the
        // message never walks the card's moves again.
        if (Balance < 0)
            _spent = Crossing.Words(Crossing.Overdrawing(services.StoredValueBook.Moves(account.AccountId)));
        // The command is disabled while a print is running, so a second F7 cannot start another
        // print over the first.
        PrintCommand = new AsyncRelayCommand(PrintAsync, () => !IsPrinting);
    }

    public override string Title =>
        Account.Kind == StoredValueKind.GiftCard ? "Gift card balance" : "Store credit balance";

    public StoredValueRef Account { get; }
    public decimal Balance { get; }
    public bool OnRecord { get; }

    public string Message => OnRecord
        ? $"{Account.Label} holds {Money.Format(Balance)}." +
          (Balance < 0 ? $" It was spent below zero {_spent}. Tell the office." : string.Empty)
        : $"{Account.Label} holds {Money.Format(Balance)}: it is not on record here. " +
          "A card sold on the old system can be spent once its balance is brought over; until then take another tender, and tell the office.";

    /// <summary>Prints the slip what this card or credit holds, for the customer to take away. F7.</summary>
    public IAsyncRelayCommand PrintCommand { get; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F7", "Print balance slip", PrintCommand, RailTone.Primary)
            { Help = "Prints what the card or credit holds on the receipt printer, for the customer to take away - a gift card by its last four, never its code. Not a receipt." },
        new RailAction("Enter", "OK", new RelayCommand(Accept)) { Help = "Closes this." },
        new RailAction("Esc", "Close", new RelayCommand(Accept), RailTone.Normal, false) { Help = "Closes this." }
    ];

    /// <summary>
    /// The rail is rebuilt when printing starts and stops, so F7's enabled state follows the
    /// command's guard.
    /// </summary>
    partial void OnIsPrintingChanged(bool value) => RefreshActions();

    /// <summary>Put the slip on paper. Rings nothing in: a balance check takes no tender, so there is
    /// no drawer to open over it. And the slip prints from a closed store, where every other F7 is
    /// refused: the store may be closed, but the card holder can still ask what the card holds.</summary>
    private async Task PrintAsync()
    {
        var printer = _s.Devices.ReceiptPrinter;
        var slip = BalanceSlip.Build(Account, Balance, OnRecord, _s.Settings.Store,
            _s.Settings.Station.StationName, _s.Clock.Now, printer.CharactersPerLine);
        // The preview is set before the printer check, so the slip shows on screen even when
        // nothing can print.
        SlipPreview = _s.AsPrinted(slip);

        if (printer.Status.State == DeviceState.NotConfigured)
        {
            PrintStatus = "No receipt printer is set up on this register (F12 Settings > Devices), so no balance slip printed.";
            PrintFailed = true;
            return;
        }
        IsPrinting = true;
        try
        {
            DeviceResult printed;
            // Any printer exception except running out of memory becomes a failed result, so it is
            // logged and shown like any other failed print.
            try { printed = await printer.PrintAsync(slip); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
                { printed = DeviceResult.Failed($"The printer failed unexpectedly ({ex.Message})."); }

            _s.Log.Write("Receipt printer", $"{slip.Name}: {printed.Message}", printed.Succeeded);
            PrintFailed = !printed.Succeeded;
            PrintStatus = printed.Succeeded
                ? "The balance slip printed. F7 prints another; Enter closes."
                : $"The balance slip did not print: {printed.Message} F7 tries again.";
        }
        finally { IsPrinting = false; }
    }
}
