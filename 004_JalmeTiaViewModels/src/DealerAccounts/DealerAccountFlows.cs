/*
 * Posts due rent and fee entries, and builds the vendor lookup behind the payment and account
 * dialogs. RunDue asks the dealer book to post, then logs either the count or the failure.
 * TakePaymentAsync and OpenAccountAsync each show the DealerPicker first. They open their own
 * dialog only when the picker is confirmed with a Dealer selected.
 */
using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Feedback;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// The vendor account dialogues and the rent run.
/// </summary>
public static class DealerAccountFlows
{
    /// <summary>
    /// Returns how many entries were posted. It logs a success line only when that count is above
    /// zero, and returns zero after logging an InvalidOperationException or ArgumentException. Any
    /// other exception propagates.
    /// </summary>
    public static int RunDue(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The date only labels the log line with its month and year.
        var today = BusinessDate.Today(services.Clock);
        try
        {
            var posted = services.DealerBook.RunDue(services.PostedBy(null));
            if (posted.Count > 0)
            {
                services.Log.Write("Vendor accounts",
                    string.Create(CultureInfo.InvariantCulture,
                        $"charged {posted.Count} rent and fee entries for {today:MMMM yyyy}"));
            }
            return posted.Count;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            services.Log.Write("Vendor accounts", $"the rent run did not complete: {ex.Message}", succeeded: false);
            return 0;
        }
    }

    /// <summary>A lookup over the vendors, code-or-text-or-booth.</summary>
    public static LookupViewModel DealerPicker(RegisterServices services, string title,
        string initialQuery = "")
    {
        ArgumentNullException.ThrowIfNull(services);
        // Balances and booths are read once, when the picker is built, and every query reuses
        // them. ToDictionary throws if two ledgers share a code under Dealer.CodeComparer.
        var balances = services.DealerBook.Ledgers()
            .ToDictionary(l => l.DealerCode, l => l.Balance, Dealer.CodeComparer);
        var booths = services.Booths.Current();
        var today = BusinessDate.Today(services.Clock);
        // The third column joins the booth codes and the short balance text with " - " and drops
        // empty parts. A vendor with no ledger gets the default balance. The last argument flags
        // inactive vendors.
        return new LookupViewModel(title,
            ("Code", "Vendor", "Booths / balance"),
            q => VendorSearch.Find(services, q).Select(d => new LookupRow(d, d.Code, d.Name,
                string.Join(" - ",
                    new[]
                    {
                        string.Join(", ", booths.Of(d.Code, today).Select(b => b.Code)),
                        DealerAccountText.Short(balances.GetValueOrDefault(d.Code)),
                    }.Where(p => p.Length > 0)),
                !d.Active)),
            initialQuery.Trim());
    }

    public static async Task TakePaymentAsync(RegisterServices services, string initialQuery = "",
        FeedbackSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var picker = DealerPicker(services, "Vendor payment (Alt-F6) - whose account?", initialQuery);
        // Cancelling the picker, or a selection that is not a Dealer, ends the flow without
        // opening a dialog.
        if (await services.Dialogs.ShowAsync(picker) && picker.SelectedValue is Dealer dealer)
        {
            await services.Dialogs.ShowAsync(new DealerPaymentViewModel(services, dealer, sounds));
        }
    }

    public static async Task OpenAccountAsync(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        var picker = DealerPicker(services, "Vendor accounts - whose account?");
        if (await services.Dialogs.ShowAsync(picker) && picker.SelectedValue is Dealer dealer)
        {
            await services.Dialogs.ShowAsync(new DealerAccountViewModel(services, dealer));
        }
    }
}
