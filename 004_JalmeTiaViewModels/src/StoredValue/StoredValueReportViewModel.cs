namespace JalmeTia.ViewModels.StoredValue;

using System.Linq;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

/// <summary>
/// The gift card and store credit book: what the whole register owes on both,
/// the trouble the moves show, and the jobs on cards and credit: issuing store
/// credit, changing a gift card's balance, and checking what either holds.
/// This screen owns no balance of its own.
/// </summary>
public sealed class StoredValueReportViewModel : PrintedReportViewModel
{
    /// <summary>What the last job here did, shown above the figures. Empty until one ran.</summary>
    public string ActionMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Builds the figures at once, so the screen never opens empty; later jobs redraw through Say,
    /// which calls Refresh again.
    /// </summary>
    public StoredValueReportViewModel(RegisterServices services)
        : base(services)
    {
        Refresh();
    }

    public override string Title => "Gift cards and store credit";

    /// <summary>True when gift cards are switched on.</summary>
    private bool GiftCards => Services.Settings.Store.GiftCards.On;

    /// <summary>True when store credit is switched on.</summary>
    private bool StoreCredit => Services.Settings.Store.AllowStoreCredit;

    /// <summary>
    /// The F-keys stay fixed whatever is switched on: with store credit off, F3 and F6 are simply
    /// absent and F4/F5 keep their keys.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<RailAction> ChoiceActions()
    {
        // Each job follows its own switch: with the feature off its moves never
        // exist, so its job has nothing to do. F9 prints the figures.
        if (StoreCredit)
        {
            // Issuing waits while a print runs and while the screen is removed, so no move is
            // posted from a screen that is going away.
            yield return new RailAction(
                "F3", "Issue store credit", new AsyncRelayCommand(IssueAsync, () => !IsPrinting && !Removed)) {
                    Help = "Puts store credit on a customer's account, with why. Needs the admin PIN.",
                };
        }

        // The gift card jobs work on a card that already exists.
        if (GiftCards)
        {
            yield return new RailAction(
                "F4", "Change a gift card", new AsyncRelayCommand(AdjustAsync, () => !IsPrinting && !Removed)) {
                    Help = "Adds to or takes off a gift card's balance (a card cancelled, a mistake), with why. Needs the admin PIN.",
                };
            // Checking only reads, so unlike the jobs that post it stays open when the screen is
            // removed.
            yield return new RailAction(
                "F5", "Check a gift card", new AsyncRelayCommand(CheckAsync, () => !IsPrinting)) {
                    Help = "Scan or type a gift card's code to see what it holds (also Ctrl-G at the register); F7 there prints a balance slip.",
                };
        }

        if (StoreCredit)
        {
            yield return new RailAction(
                "F6", "Store credit balance", new AsyncRelayCommand(CreditBalanceAsync, () => !IsPrinting)) {
                    Help = "Pick a customer to see what their store credit holds; F7 there prints a balance slip for them.",
                };
        }
    }

    public void Refresh()
    {
        var book = Services.StoredValueBook;
        // One read of the moves feeds every figure and the printed page, so the counts and the
        // rendered report agree with each other.
        var moves = book.Moves();
        var overdrawn = JalmeTia.Core.StoredValue.StoredValueLedger.Overdrawn(moves);
        var figures = new System.Collections.Generic.List<ReportFigure>
        {
            new("Gift cards outstanding", JalmeTia.Core.Money.Format(
                JalmeTia.Core.StoredValue.StoredValueLedger.Outstanding(moves, JalmeTia.Core.StoredValue.StoredValueKind.GiftCard)), Emphasis: true),
            new("Store credit outstanding", JalmeTia.Core.Money.Format(
                JalmeTia.Core.StoredValue.StoredValueLedger.Outstanding(moves, JalmeTia.Core.StoredValue.StoredValueKind.StoreCredit)), Emphasis: false),
            new("Spent below zero (look into it)", overdrawn.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Activated more than once (look into it)",
                JalmeTia.Core.StoredValue.StoredValueLedger.ActivatedAgain(moves).Count.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)),
        };
        // This row appears only when there is something to look into; a null or empty result
        // leaves it off rather than showing a zero.
        var reloaded = JalmeTia.Core.StoredValue.StoredValueLedger.ReloadedApart(moves);
        if (reloaded is not null && reloaded.Count > 0)
        {
            figures.Add(new(
                "Loaded on both registers apart (look into it)",
                reloaded.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        // The last job's message leads the status line, so a refusal or a result stays in view
        // after the redraw.
        Show(
            JalmeTia.Core.StoredValue.StoredValueReport.Render(
                moves, book.Adjustments(), Services.Settings.Store.StoreName, Services.Clock.Now, Services.Settings.Station.StationName),
            figures,
            (ActionMessage.Length > 0 ? ActionMessage + " " : string.Empty)
                + "What the store owes on gift cards and store credit. F9 prints it.");
    }

    /// <summary>
    /// Asks for a gift card's code: scan or key it; the prompt says what is wrong
    /// with a code that does not read. Null when cancelled.
    /// </summary>
    public static async System.Threading.Tasks.Task<JalmeTia.Core.StoredValue.StoredValueRef?> AskForCardAsync(
        RegisterServices services, string title)
    {
        // The book is taken from services once, before the prompt, so the check inside the prompt
        // and the read after it use the same book.
        System.ArgumentNullException.ThrowIfNull(services);
        var book = services.StoredValueBook;
        var prompt = new PromptViewModel(
            title,
            "Scan or type the gift card's code:",
            validate: t =>
            {
                // The prompt stays open while the read returns a note; a null note lets the code
                // through.
                var (_, note) = book.ReadGiftCard(t);
                return note;
            });
        if (!await services.Dialogs.ShowAsync(prompt))
        {
            return null;
        }
        // The code is read a second time after the prompt closes, since the prompt keeps only the
        // text; this read passed the prompt's check, so its card is used as is.
        return book.ReadGiftCard(prompt.Text).Item1;
    }

    private async System.Threading.Tasks.Task CheckAsync()
    {
        var card = await AskForCardAsync(Services, "Check a gift card (F5)");
        if (card is null)
        {
            return;
        }
        await Services.Dialogs.ShowAsync(new BalanceViewModel(Services, card));
    }

    private async System.Threading.Tasks.Task CreditBalanceAsync()
    {
        // The lookup shows each customer's current balance, so staff can see which account they
        // are about to open.
        var lookup = new LookupViewModel(
            "Store credit balance - whose?",
            ("No.", "Customer", "Store credit"),
            query => Services.Customers.Search(query).Select(c => new LookupRow(
                c, c.Id, c.Name,
                JalmeTia.Core.Money.Format(Services.StoredValueBook.Balance(
                    JalmeTia.Core.StoredValue.StoredValueRef.ForCustomer(c).AccountId)))));
        if (await Services.Dialogs.ShowAsync(lookup)
            && lookup.SelectedValue is JalmeTia.Core.Sales.Customer customer)
        {
            await Services.Dialogs.ShowAsync(
                new BalanceViewModel(Services, JalmeTia.Core.StoredValue.StoredValueRef.ForCustomer(customer)));
        }
    }

    /// <summary>
    /// Issues store credit without a sale: pick the customer, say how much and why,
    /// then the admin PIN, then the move.
    /// </summary>
    private async System.Threading.Tasks.Task IssueAsync()
    {
        var lookup = new LookupViewModel(
            "Issue store credit - whose account?",
            ("No.", "Customer", "Store credit"),
            query => Services.Customers.Search(query).Select(c => new LookupRow(
                c, c.Id, c.Name,
                JalmeTia.Core.Money.Format(Services.StoredValueBook.Balance(
                    JalmeTia.Core.StoredValue.StoredValueRef.ForCustomer(c).AccountId)))));
        // A cancelled lookup, or a row that is not a customer, ends the job before anything is
        // asked or posted.
        if (!await Services.Dialogs.ShowAsync(lookup)
            || lookup.SelectedValue is not JalmeTia.Core.Sales.Customer customer)
        {
            return;
        }
        // Another register may hold this account; do not post a new credit
        // move while it does.
        var balanceHeld = Services.HeldByConflict(
            JalmeTia.Core.Sync.HoldKind.StoredValue,
            JalmeTia.Core.StoredValue.StoredValueRef.ForCustomer(customer).AccountId);
        // The conflict is checked before the amount and the PIN are asked for, so no manager
        // approves a move that could not be posted.
        if (balanceHeld is not null)
        {
            Say(balanceHeld);
            return;
        }
        var entry = new JalmeTia.ViewModels.DealerAccounts.AccountEntryViewModel(
            JalmeTia.ViewModels.DealerAccounts.AccountEntryKind.Credit,
            "store credit, " + customer.Name, decimal.Zero, decimal.Zero);
        if (!await Services.Dialogs.ShowAsync(entry))
        {
            return;
        }
        // The prompt names the amount and the customer, so the manager sees exactly what the PIN
        // approves.
        var grant = await Services.Authorization.RequireAsync(
            JalmeTia.Core.Security.Permission.StoredValue,
            "Issue " + JalmeTia.Core.Money.Format(entry.Amount) + " store credit to " + customer.Name);
        if (!grant.Granted)
        {
            Say(grant.Refusal ?? "Not allowed.");
            return;
        }
        // Only argument and state errors from the book are turned into a message on screen; any
        // other error still propagates.
        try
        {
            Services.StoredValueBook.IssueStoreCredit(customer, entry.Amount, entry.Note, Services.PostedBy(grant));
            // The log line is written only after the move has been posted; it names the customer
            // by id, not by name.
            Services.Log.Write("Sale", "store credit " + JalmeTia.Core.Money.Format(entry.Amount) + " issued to " + customer.Id);
            Say($"Issued {JalmeTia.Core.Money.Format(entry.Amount)} store credit to {customer.Name}.");
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
        {
            Say(ex.Message);
        }
    }

    /// <summary>
    /// Adds to or takes off a gift card's balance without a sale: a certificate
    /// voided, a mistake cleared. Signed amount, a reason kept with it, the
    /// admin PIN.
    /// </summary>
    private async System.Threading.Tasks.Task AdjustAsync()
    {
        var card = await AskForCardAsync(Services, "Change a gift card (F4)");
        if (card is null)
        {
            return;
        }
        // Another register may hold this card; do not post a change while it does.
        var balanceHeld = Services.HeldByConflict(
            JalmeTia.Core.Sync.HoldKind.StoredValue, card.AccountId);
        if (balanceHeld is not null)
        {
            Say(balanceHeld);
            return;
        }
        // The amount must be nonzero and already rounded to money, so 0 or 1.005 are refused in
        // the prompt rather than by the book.
        var amount = new PromptViewModel(
            "Change a gift card (F4)",
            card.Label + " holds " + JalmeTia.Core.Money.Format(Services.StoredValueBook.Balance(card.AccountId))
            + ". Add (20.00) or take off (-20.00):",
            validate: t => JalmeTia.ViewModels.Infrastructure.NumberText.TryDecimal(t, out var v, decimal.Zero)
                && v != 0m && v == JalmeTia.Core.Money.Round(v)
                ? null : "Type an amount, above or below zero.");
        // The text is parsed again because the prompt keeps only the text; it has already passed
        // the prompt's check.
        if (!await Services.Dialogs.ShowAsync(amount)
            || !JalmeTia.ViewModels.Infrastructure.NumberText.TryDecimal(amount.Text, out var change))
        {
            return;
        }
        // An empty reason gets through the dialog's own check so this prompt can say why one is
        // needed.
        var why = new PromptViewModel(
            "Change a gift card (F4)", "Why? (kept with the change)",
            validate: t => string.IsNullOrWhiteSpace(t) ? "Say why - it is required." : null);
        if (!await Services.Dialogs.ShowAsync(why))
        {
            return;
        }
        // The PIN comes last, after the card, the amount and the reason are all known, so the
        // request names the real change.
        var grant = await Services.Authorization.RequireAsync(
            JalmeTia.Core.Security.Permission.StoredValue,
            "Change " + card.Label + " by " + JalmeTia.Core.Money.Format(change));
        if (!grant.Granted)
        {
            Say(grant.Refusal ?? "Not allowed.");
            return;
        }
        try
        {
            Services.StoredValueBook.AdjustGiftCard(card, change, why.Text, Services.PostedBy(grant));
            // The balance is read again after posting, so the message shows what the book now
            // holds, not a figure worked out here.
            Say($"{card.Label} changed by {JalmeTia.Core.Money.Format(change)}: it holds "
                + JalmeTia.Core.Money.Format(Services.StoredValueBook.Balance(card.AccountId)) + ".");
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
        {
            Say(ex.Message);
        }
    }

    /// <summary>
    /// Every job ends here, so whatever it did is always followed by fresh figures.
    /// </summary>
    private void Say(string message)
    {
        ActionMessage = message;
        Refresh();
    }
}
