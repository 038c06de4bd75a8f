/*
 * Runs the gift card step of a sale and fills a sale with sample lines. ApplyGiftCardAsync stops
 * early if the command cannot run or the operator declines to start an empty sale. Otherwise it
 * shows the gift card dialog and acts on the result: it either takes the last gift card off the
 * invoice or adds a new one. Each change updates the invoice, the stored codes, the announcement
 * and the screen. SampleSale posts its canned lines through PostLineAsync, one at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.StoredValue;

namespace JalmeTia.ViewModels.Sale;

public sealed partial class SaleViewModel : ObservableObject
{
    private enum Landing
    {
        Open = 0,
        Closed = 1,
        Boot = 2,
    }

    private enum UpdateClose
    {
        No = 0,
        Waiting = 1,
        Closing = 2,
    }

    private async Task ApplyGiftCardAsync()
    {
        if (!GiftCardSaleCommand.CanExecute(null))
        {
            return;
        }

        // Only an empty invoice needs MayStartAsync's consent; if the operator declines, nothing
        // changes.
        if (_invoice.IsEmpty && !await MayStartAsync("Gift card sale (Alt-F7)"))
        {
            return;
        }

        // The dialog gets the invoice's last gift card, or null when there is none, so it can
        // offer to take it off. The printer counts as available in every state except Offline.
        var giftSale = new GiftCardSaleViewModel(
            _s.Settings.Store.GiftCards,
            _invoice.GiftCards.LastOrDefault(),
            _s.StoredValueBook.ActivationProblem,
            _s.Devices.ReceiptPrinter.Status.State != DeviceState.Offline,
            ReloadReading);
        var shown = await _s.Dialogs.ShowAsync(giftSale);
        // Removal is checked before adding. The invoice line and the code stored under the same
        // account id are both dropped, so the two stay in step.
        if (shown && giftSale is not null && giftSale.RemoveLast && giftSale.LastOnSale is { } previous)
        {
            _invoice.RemoveGiftCard(previous.Card.AccountId);
            _giftCardCodes.Remove(previous.Card.AccountId);
            LastAnnouncement = $"{previous.Card.Label} taken off the sale. Total {Money.Format(_invoice.Totals.Total)}.";
            RefreshAll();
            SetEntryMessage(LastAnnouncement);
        }
        else if (shown && giftSale.Sale is { } sale)
        {
            try
            {
                // If AddGiftCard throws InvalidOperationException, the code is never stored and
                // the message shows as a problem.
                _invoice.AddGiftCard(sale, _s.Clock.Now);
                if (giftSale.Code is { } code)
                {
                    // The indexer replaces any code already stored for that account.
                    _giftCardCodes[sale.Card.AccountId] = code;
                }
                LastAnnouncement = sale.Reload
                    ? $"{Money.Format(sale.Amount)} to load onto {sale.Card.Label} on the sale. Total {Money.Format(_invoice.Totals.Total)}."
                    : $"{(giftSale.IsDigital ? "Digital" : "Physical")} {sale.Card.Label} {Money.Format(sale.Amount)} on the sale{(giftSale.IsDigital ? ", its slip prints with the receipt" : string.Empty)}. Total {Money.Format(_invoice.Totals.Total)}.";
                RefreshAll();
                SetEntryMessage(LastAnnouncement);
            }
            catch (InvalidOperationException e)
            {
                SetEntryMessage(e.Message, problem: true);
            }
        }
        // Focus goes back to the dealer field on every path past the two early returns, including
        // a cancelled dialog and a failed add.
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }
}
/// <summary>
/// Canned lines into a freshly opened sale. Every line posts through the ordinary path, so the math
/// and the saved sale are all real. Inventory numbers only where the caller supplies them.
/// </summary>
public static class SampleSale
{
    public static async Task FillAsync(SaleViewModel sale, IReadOnlyDictionary<string, string>? inventoryNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(sale);
        sale.SetCustomer(JalmeTia.Data.InMemory.SampleData.Customers[0]);
        foreach (var (dealer, type, description, qty, price, discount) in new[]
                 {
                     ("ALJE0", "ART", "Blue Bunny figurine", "1", "49.95", ""),
                     ("CARO1", "TOYS", "Blocks, play set", "1", "24.99", "10"),
                     ("FISA0", "MISC", "Cup cake, chocolate", "3", "0.99", "10"),
                     ("JOSA0", "FURN", "Work bench, unfinished", "1", "99.00", "0"),
                     ("TWBU0", "MISC", "Thimble, pewter", "8", "5.50", "0"),
                     ("WIWA0", "MISC", "Wicker basket, large", "1", "22.00", ""),
                 })
        {
            sale.DealerCode = dealer;
            sale.TypeCode = type;
            sale.Description = description;
            sale.QuantityText = qty;
            sale.PriceText = price;
            // An empty discount leaves DiscountText as it already is.
            if (discount.Length > 0)
            {
                sale.DiscountText = discount;
            }
            // If the dictionary is null or has no entry for the description, the field is set to
            // empty.
            sale.InventoryNumberText = inventoryNumbers?.GetValueOrDefault(description) ?? string.Empty;
            await sale.PostLineAsync();
        }
        // Once every line is posted, dealer and type are set again to the last canned line's
        // values.
        sale.DealerCode = "WIWA0";
        sale.TypeCode = "MISC";
    }
}
