using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>One vendor's account: the statement, the balance, and the work a mall office does
/// on it - taking payments, one-off charges and credits, deposits, reversals and advance checks.
/// Every entry posted from here, other than a payment, needs the admin PIN.</summary>
public sealed partial class DealerAccountViewModel : PrintedReportViewModel
{
    private string _periodLabel = string.Empty;

    public DealerAccountViewModel(RegisterServices services, Dealer dealer) : base(services)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        Dealer = dealer;
        // The statement is built straight away so Ledger and Statement are set before the screen
        // reads them. They are declared null! for this reason.
        Refresh();
    }

    /// <summary>The vendor this account belongs to.</summary>
    public Dealer Dealer { get; }

    public override string Title => $"Vendor account - {Dealer.Code} {Dealer.Name}";

    /// <summary>Whether the screen shows this month so far, last month, or everything.</summary>
    [ObservableProperty] private AccountPeriod _period;

    /// <summary>
    /// Every change of period, including the F7 cycle, rebuilds the statement immediately.
    /// </summary>
    partial void OnPeriodChanged(AccountPeriod value) => Refresh();

    /// <summary>The whole ledger, every entry since the account was opened.</summary>
    public DealerLedger Ledger { get; private set; } = null!;

    /// <summary>The statement being shown: the period, its opening balance and every entry.</summary>
    public DealerStatement Statement { get; private set; } = null!;

    /// <summary>What the last payment, charge or chargeback said, for the screen to show.</summary>
    [ObservableProperty] private string _actionMessage = string.Empty;

    private DealerAccountSettings Settings => Services.Settings.Store.DealerAccounts;
    private DateOnly Today => BusinessDate.Today(Services.Clock);

    /// <summary>The things to do on an account. Payment is about money taken; the charges and the
    /// deposit are about the lease; reversing and the period are about reading and correcting
    /// what happened.</summary>
    protected override IEnumerable<RailAction> ChoiceActions()
    {
        yield return new RailAction("F2", "Take payment", new AsyncRelayCommand(TakePaymentAsync,
            () => !IsPrinting && !Removed))
        {
            Help = "The vendor pays on account: cash, check or card, with a receipt - the same as Alt-F6 at the register.",
        };

        if (Settings.OneOffCharges)
        {
            yield return new RailAction("F3", "Charge", new AsyncRelayCommand(() => EntryAsync(AccountEntryKind.Charge),
                () => !IsPrinting && !Removed))
            {
                Help = "A one-off charge with a note (a repair, a sign). Needs the admin PIN.",
            };

            yield return new RailAction("F4", "Credit", new AsyncRelayCommand(() => EntryAsync(AccountEntryKind.Credit),
                () => !IsPrinting && !Removed))
            {
                Help = "A one-off credit with a note (goodwill, a correction). Needs the admin PIN.",
            };
        }

        if (Settings.Deposits)
        {
            yield return new RailAction("F5", "Deposit", new AsyncRelayCommand(() => EntryAsync(AccountEntryKind.Deposit),
                () => !IsPrinting && !Removed))
            {
                Help = "A security deposit: hold it on move-in, return it or apply it to the balance on move-out. Needs the admin PIN.",
            };
        }

        yield return new RailAction("F6", "Reverse entry", new AsyncRelayCommand(ReverseAsync,
            () => !IsPrinting && !Removed))
        {
            Help = "Undoes an entry with a new one that cancels it, with why - nothing is ever edited or deleted. Needs the admin PIN.",
        };

        yield return new RailAction("F7", "Period", new RelayCommand(
            () => Period = (AccountPeriod)((int)(Period + 1) % 3),
            () => !IsPrinting))
        {
            Help = "Changes the statement's period: this month so far, then last month, then every entry since the account began.",
        };

        if (Settings.Advances)
        {
            yield return new RailAction("F8", "Advance check", new AsyncRelayCommand(AdvanceAsync,
                () => !IsPrinting && !Removed))
            {
                Help = "Pays the vendor ahead of their sales by check (an advance, or draw): printed on the check printer, and taken off their next settlement. Needs the admin PIN.",
            };
        }
    }

    /// <summary>What the vendor has sold so far this month, net of credits: the figure an advance
    /// is measured against. Worked out with the sales audit, from the month's rates.</summary>
    public decimal SalesSoFar()
    {
        BillingMonth month = BillingMonth.Of(Today);
        CommissionHistory rates = Services.CommissionRates();
        return VendorAudit.For(
                Services.Sales.Completed, rates.DealersFor(month, [Dealer]), rates.RuleFor(month, Services.Settings.Store.Commission),
                new ReportPeriod(month.First, Today, month.Name), corrections: Services.Corrections.All()).Rows
            .Where(r => Dealer.CodeComparer.Equals(r.DealerCode, Dealer.Code)).Sum(r => r.NetDue);
    }
    /// <summary>Pays the vendor ahead of their sales by check.</summary>
    private async Task AdvanceAsync()
    {
        decimal done = SalesSoFar();
        // What they owe is shown as at least zero. A negative balance, where the vendor is in
        // credit, shows as $0.00 owed rather than a negative figure.
        PromptViewModel amount = new("Advance check - " + Dealer.Code + " " + Dealer.Name,
            $"How much? Their net sales so far this month: {Money.Format(done)}; they owe {Money.Format(Math.Max(0, Ledger.Balance))}. "
            + "The advance is taken off their next settlement.",
            validate: t => NumberText.TryDecimal(t, out decimal whole, 0) && whole > 0 && whole == Money.Round(whole)
                ? null : "Type the amount, above zero, in dollars and cents.");
        // The validator accepts only whole cents above zero, so 12.5 is taken but 12.505 is
        // refused. The text is parsed again here because the dialog returns only text.
        if (!await Services.Dialogs.ShowAsync(amount) || !NumberText.TryDecimal(amount.Text, out decimal advance, 0))
        {
            return;
        }
        IReadOnlyList<CheckBook> books = Settings.Books;
        // The first checkbook is the one used when there is only one. This line throws if the
        // settings list no checkbooks, so advances need at least one book configured.
        CheckBook book = books[0];
        if (books.Count > 1)
        {
            // Several checkbooks: the advance names the book it is drawn from.
            LookupViewModel pick = new("Advance check - " + Dealer.Code + " - which checkbook?",
                ("#", "Checkbook", "Next number"),
                q => books.Where(b => q.Length == 0 || b.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Select((b, i) => new LookupRow(b, (i + 1).ToString(CultureInfo.InvariantCulture), b.Name,
                        Services.DealerBook.CheckRegister(b.Id).Next?.ToString(CultureInfo.InvariantCulture) ?? "-")));
            // Cancelling the picker, or closing it with no checkbook chosen, leaves book null for
            // the check below. That ends the advance before any number is asked for or any PIN is
            // needed.
            book = await Services.Dialogs.ShowAsync(pick) && pick.SelectedValue is CheckBook chosen ? chosen : null!;
            if (book is null)
            {
                return;
            }
        }
        // The number suggested is the checkbook register's next one; the operator can overtype it.
        long? next = Services.DealerBook.CheckRegister(book.Id).Next;
        PromptViewModel number = new("Advance check - " + Dealer.Code,
            "The number on the sheet of check stock loaded in the check printer.",
            next?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            t => long.TryParse(t.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long n) && n > 0 && n <= 999999999
                ? null : "A check number is digits only, above zero.");
        if (!await Services.Dialogs.ShowAsync(number))
        {
            return;
        }
        // The dialog's validator has already accepted this text as digits only between 1 and
        // 999999999, so this parse does not fail. Trim matches the trimming in the validator, so a
        // pasted " 1042 " gives 1042.
        long check = long.Parse(number.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
        // The PIN is asked only after the amount, the book and the number are known, so the
        // approval text names all three. A refusal ends the advance before anything is booked or
        // printed.
        AuthorizationResult stamp = await Services.Authorization.RequireAsync(Permission.DealerAccounts,
            string.Create(CultureInfo.InvariantCulture, $"Advance check {check} to {Dealer.Code} for {Money.Format(advance)}"));
        if (!stamp.Granted)
        {
            ActionMessage = stamp.Refusal ?? "Not allowed.";
            Refresh();
            return;
        }
        CheckPlan plan;
        // Booking comes before printing. A check number another register has already used
        // therefore fails here, with nothing on the account and no paper used. Only the plan to
        // print is kept from the pair the book returns.
        try { plan = Services.DealerBook.GiveAdvance(Dealer.Code, advance, check, null, Services.PostedBy(stamp), book.Id).Item2; }
        catch (CheckNumberUsedException taken)
        {
            // Another register took this check number first: nothing was booked and nothing printed.
            ActionMessage = string.Create(CultureInfo.InvariantCulture, $"No advance was given: check {taken.Number} is already on record - another register printed on it a moment ago. Nothing was put on the account and nothing printed. The next free number is {taken.Next}: F8 gives the advance again.");
            Refresh();
            return;
        }
        catch (Exception err) when (err is ArgumentException or InvalidOperationException)
        {
            ActionMessage = $"No advance was given: {err.Message}";
            Refresh();
            return;
        }
        Services.Log.Write("Vendor accounts", string.Create(CultureInfo.InvariantCulture, $"advance check {check} issued to {Dealer.Code} for {Money.Format(advance)}"));
        // The check is laid out for the stock loaded in the check printer.
        ICheckPrinter printer = Services.Devices.CheckPrinter;
        // If printing fails, the advance is not undone: the entry is already on the ledger. The
        // message tells the operator to void the number and reverse the advance by hand.
        DeviceResult printed = await printer.PrintAsync(CheckLayout.Pages(plan.ToPrint, printer.Stock));
        ActionMessage = printed.Succeeded
            ? string.Create(CultureInfo.InvariantCulture, $"Advance of {Money.Format(advance)} given: check {check} printed on {printer.DisplayName}. It comes off their next settlement.")
            : string.Create(CultureInfo.InvariantCulture, $"The advance and check {check} are recorded but the check did not print: {printed.Message} If the stock was spoiled, void the number (F11 C, F8), reverse the advance (F6) and give it again.");
        Refresh();
    }

    /// <summary>Re-reads the ledger and rebuilds the statement for the period and the figures
    /// beside it. It only reads; nothing is written.</summary>
    public void Refresh()
    {
        DealerAccountBook book = Services.DealerBook;
        Ledger = book.Ledger(Dealer.Code);
        BillingMonth month = BillingMonth.Of(Today);

        (DateOnly from, DateOnly to, string name) =
            Period switch
            {
                // Last month, whole.
                AccountPeriod.LastMonth => (month.Previous.First, month.Previous.Last, month.Previous.Name),

                // Every entry since the account was opened.
                AccountPeriod.All => (Ledger.Postings.Select(p => (DateOnly?)p.On).Min() ?? Today,
                    Today, "every entry"),

                // This month so far.
                _ => (month.First, Today, $"{month.Name} so far"),
            };
        _periodLabel = name;

        // The figures beside the statement: the balance first, then what an office asks about next.
        BoothList booths = book.Booths.Current();
        ReportPeriod statementPeriod = new(from, to, name);
        Statement = DealerStatement.For(Ledger, Dealer.Name, from, to, booths) with
        {
            Items = VendorItems.For(Services.Sales.Completed, Services.Corrections.All(), statementPeriod,
                dealerCode: Dealer.Code),
            ItemsPeriod = statementPeriod,
        };
        List<ReportFigure> figures =
        [
            new("Balance", DealerAccountText.Balance(Ledger.Balance), true),
        ];
        if (Settings.Deposits || Ledger.DepositHeld != 0)
        {
            figures.Add(new("Deposit held", Money.Format(Ledger.DepositHeld)));
        }
        // The booths they hold, including any vacated this month.
        foreach (BoothTenancy held in booths.For(Dealer.Code).Where(t => t.MoveOut is not { } out_ || out_ >= month.First))
        {
            // A booth missing from the current booth list shows a rent of 0 rather than stopping
            // the refresh.
            decimal rent = booths.ById(held.BoothId)?.MonthlyRent ?? 0;
            figures.Add(new($"Booth {booths.CodeOf(held.BoothId)}, {held.Dates}", $"{Money.Format(rent)} a month"));
        }
        IReadOnlyList<ChargeStatus> open = Ledger.OpenCharges(book.TermsOf(Dealer.Code));
        figures.Add(new("Charges still open", open.Count.ToString(CultureInfo.InvariantCulture)));
        // The count above covers every open charge, but only the first six are listed one by one,
        // so the side panel keeps a bounded size.
        foreach (ChargeStatus charge in open.Take(6))
        {
            figures.Add(new($"  {charge.Posting.On.ToString("d MMM", CultureInfo.InvariantCulture)} {charge.Line.Description}", Money.Format(charge.Open)));
        }
        // The last payment is found by a positive payment line, so an entry that only reverses a
        // payment is not counted as one. The amount shown adds up every payment line in that
        // entry.
        if (Ledger.Postings.LastOrDefault(p => p.Lines.Any(l => l.Kind == AccountLineKind.Payment && l.Amount > 0)) is { } paid)
        {
            figures.Add(new("Last payment",
                $"{Money.Format(paid.Lines.Where(l => l.Kind == AccountLineKind.Payment).Sum(l => l.Amount))} on {paid.On.ToString("d MMM", CultureInfo.InvariantCulture)}"));
        }
        // The last statements emailed to this vendor, and what became of each.
        if (Services.Mail?.Items().Where(i => i.Message.About == OutgoingEmail.Statement(Dealer.Code)).Take(3) is { } mailed)
        {
            foreach (OutboxItem item in mailed)
            {
                figures.Add(new($"Emailed {item.Message.QueuedAt.ToString("d MMM", CultureInfo.InvariantCulture)} to {item.Message.To}",
                    item.State switch { OutboxState.Sent => "sent", OutboxState.Failed => "not sent", OutboxState.Unknown => "may not have been sent", _ => "waiting" },
                    false, item.Said, item.State is OutboxState.Failed or OutboxState.Unknown ? FigureTone.Danger : FigureTone.Plain));
            }
        }
        Show(DealerAccountReports.Statement(Statement, Services.Settings.Store.StoreName, Services.Clock.Now,
                Services.Settings.Station.StationName),
            figures,
            (ActionMessage.Length > 0 ? ActionMessage + " " : string.Empty)
            + $"{Dealer.Code} {Dealer.Name}: {DealerAccountText.Balance(Ledger.Balance).ToLowerInvariant()}. Statement for {name}"
            + $" - {Statement.Rows.Count} entries. F9 prints it.");
    }

    // The statement is emailed to the vendor's address on their record.
    protected override ReportMailing? Mailing =>
        ReportMailing.VendorStatement(Dealer.Code, (Services.Dealers.Find(Dealer.Code) ?? Dealer).Email);
    /// <summary>
    /// Emailing a statement asks for the same permission as charges and reversals.
    /// </summary>
    protected override Func<string, Task<AuthorizationResult>>? EmailApproval =>
        to => Services.Authorization.RequireAsync(Permission.DealerAccounts, $"Email {Dealer.Code}'s statement to {to}");
    /// <summary>
    /// The subject uses the label from the most recent refresh, so it always names the period on
    /// screen.
    /// </summary>
    protected override string? EmailSubject => $"{Services.Settings.Store.StoreName}: your statement for {_periodLabel}";

    /// <summary>Whatever the completed send has to say goes where a finished action's message
    /// goes, then the account is refreshed, so it shows what became of the email.</summary>
    protected override void Emailed(ReportEmail.Outcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ActionMessage = outcome.Said;
        Refresh();
    }

    private async Task TakePaymentAsync()
    {
        await Services.Dialogs.ShowAsync(new DealerPaymentViewModel(Services, Dealer));
        Refresh();
    }

    /// <summary>Posts one entry of <paramref name="kind"/> against this account, after the entry
    /// dialog and the admin PIN.</summary>
    private async Task EntryAsync(AccountEntryKind kind)
    {
        AccountEntryViewModel entry = new(kind, $"{Dealer.Code} {Dealer.Name}", Ledger.DepositHeld, Ledger.Balance);
        if (!await Services.Dialogs.ShowAsync(entry))
        {
            return;
        }
        string what = kind switch
        {
            AccountEntryKind.Charge => "a charge",
            AccountEntryKind.Credit => "a credit",
            _ => entry.DepositKind switch
            {
                AccountLineKind.DepositReturned => "returning the deposit",
                AccountLineKind.DepositApplied => "applying the deposit",
                _ => "holding a deposit",
            },
        };
        // Returning or applying a deposit: this vendor being held on another station is said first.
        if (kind == AccountEntryKind.Deposit && entry.DepositKind != AccountLineKind.DepositHeld
            && Services.HeldByConflict(HoldKind.VendorDeposit, Dealer.NormaliseCode(Dealer.Code)) is { } owed)
        {
            ActionMessage = owed;
            Refresh();
            return;
        }
        AuthorizationResult stamp = await Services.Authorization.RequireAsync(Permission.DealerAccounts,
            $"Post {what} of {Money.Format(entry.Amount)} on {Dealer.Code}");
        if (!stamp.Granted)
        {
            ActionMessage = stamp.Refusal ?? "Not allowed.";
            Refresh();
            return;
        }
        try
        {
            PostedBy who = Services.PostedBy(stamp);
            DealerAccountBook book = Services.DealerBook;
            if (kind == AccountEntryKind.Deposit)
            {
                book.PostDeposit(Dealer.Code, entry.DepositKind, entry.Amount, entry.Note, who, entry.CheckNumber);
            }
            else
            {
                book.PostOneOff(Dealer.Code, kind == AccountEntryKind.Credit, entry.Amount, entry.Note, who);
            }
            Services.Log.Write("Vendor accounts", $"{what} {Money.Format(entry.Amount)} on {Dealer.Code}");
            ActionMessage = $"Posted {what} of {Money.Format(entry.Amount)}.";
        }
        catch (Exception err) when (err is ArgumentException or InvalidOperationException)
        {
            // The book's own message is shown to the operator.
            ActionMessage = err.Message;
        }
        Refresh();
    }

    /// <summary>Reverses one entry the PIN approves, with the reason the office gives. Lists the
    /// entries a reversal makes sense of: not the ones that already cancel something, not one
    /// already reversed, and not one without lines.</summary>
    private async Task ReverseAsync()
    {
        // Reversals and already-reversed entries are left out so nothing is cancelled twice. The
        // list is newest first because the ledger is oldest first.
        List<AccountPosting> reversible = Ledger.Postings.Where(p => p.Reverses is null && !Ledger.IsReversed(p.Id)
            && p.Lines.Count > 0).Reverse().ToList();
        LookupViewModel lookup = new("Reverse an entry - " + Dealer.Code, ("Date", "Entry", "Effect"),
            q => reversible.Where(p => q.Length == 0 || p.Summary.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(p => new LookupRow(p, p.On.ToString("d MMM yyyy", CultureInfo.InvariantCulture), p.Summary,
                    p.BalanceEffect == 0 ? "no change to the balance" : Signed(p.BalanceEffect))));
        if (!await Services.Dialogs.ShowAsync(lookup) || lookup.SelectedValue is not AccountPosting chosen)
        {
            return;
        }
        PromptViewModel why = new("Reverse an entry", "Why is \"" + chosen.Summary + "\" being reversed? (printed on the statement)",
            validate: t => string.IsNullOrWhiteSpace(t) ? "Say why - it is required." : null);
        if (!await Services.Dialogs.ShowAsync(why))
        {
            return;
        }
        AuthorizationResult stamp = await Services.Authorization.RequireAsync(Permission.DealerAccounts,
            $"Reverse \"{chosen.Summary}\" on {Dealer.Code}");
        if (!stamp.Granted)
        {
            ActionMessage = stamp.Refusal ?? "Not allowed.";
            Refresh();
            return;
        }
        try
        {
            Services.DealerBook.Reverse(chosen.Id, why.Text, Services.PostedBy(stamp));
            Services.Log.Write("Vendor accounts", $"reversed an entry on {Dealer.Code}");
            ActionMessage = $"Reversed: {chosen.Summary}.";
        }
        catch (Exception err) when (err is ArgumentException or InvalidOperationException)
        {
            ActionMessage = err.Message;
        }
        Refresh();
    }

    /// <summary>A balance effect with its sign spelled out, for the reversal list: a positive
    /// effect gets a leading "+" so it does not read the same as a negative one.</summary>
    private static string Signed(decimal amount) => amount > 0 ? "+" + Money.Format(amount) : Money.Format(amount);
}
