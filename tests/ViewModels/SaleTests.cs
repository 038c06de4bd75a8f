/*
 * Drives the sale screen and the screens it opens over the sample register. Covered are ringing up
 * lines and paying in cash, by card, split, or by gift card, along with returns with and without a
 * receipt and whole-sale voids. The tests also cover layaways opened, paid off and cancelled, the
 * idle update offer, a register not yet activated, and records read back from a SQLite file. Most
 * tests start from OpenSampleAsync and queue DialogScript answers before the action whose dialogs
 * they answer. PostAsync, CheckoutAsync and CompleteAsync stand for the entry line, F9, and Alt-S
 * followed by Enter.
 */
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.Devices;
using JalmeTia.Devices.Fakes;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Layaways;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Returns;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Search;
using JalmeTia.ViewModels.StoredValue;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.Tests.ViewModels;

public sealed class SaleTests
{
    /// <summary>The sample register as the program's sample start builds it, open at the entry line.</summary>
    private static async Task<(RegisterServices Services, SaleViewModel Sale)> OpenSampleAsync(DialogScript dialogs, string? folder = null,
        IUpdateDesk? updates = null)
    {
        // The sample services are composed in the given folder, or a new one. The with-expression
        // then replaces Updates with the given desk, which may be null.
        var services = SampleSession.Compose(dialogs, folder ?? SampleSession.NewFolder()) with { Updates = updates };
        var sale = new SaleViewModel(services);
        // Booting stops at the sign-in wait. Any key on the landing screen must be taken and leave
        // the screen in Sale mode, or the helper fails before returning.
        await sale.BootAsync();
        Assert.True(sale.IsSignInWaiting);
        Assert.True(sale.LandingAnyKey());
        Assert.Equal(RegisterMode.Sale, sale.Mode);
        return (services, sale);
    }

    private static async Task PostAsync(SaleViewModel sale, string dealer, string type, string description, string price)
    {
        sale.DealerCode = dealer;
        sale.TypeCode = type;
        sale.Description = description;
        sale.PriceText = price;
        // CanPost must be true before posting, and the entry message is the failure text, so a
        // refused line shows why.
        Assert.True(sale.CanPost, sale.EntryMessage);
        await sale.PostLineAsync();
    }

    [Fact]
    public async Task Two_vendors_rung_up_and_paid_in_cash_are_one_sale_in_the_sales_book()
    {
        var dialogs = new DialogScript();
        var folder = SampleSession.NewFolder();
        var (s, sale) = await OpenSampleAsync(dialogs, folder);

        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", "49.95");
        await PostAsync(sale, "CARO1", "TOYS", "Blocks, play set", "24.99");
        Assert.Equal(2, sale.Lines.Count);
        // Posting clears the dealer code, ready for the next line.
        Assert.Equal(string.Empty, sale.DealerCode);
        // The state's tax goes by its code, as the status line shows it.
        Assert.Equal("Tax 6% (PA)", sale.TaxLabel);

        // F9 with cash: the customer hands over the total, Alt-S completes.
        await sale.SaleFinishedCommand.ExecuteAsync(TenderChoice.Cash);
        var payment = Assert.IsType<PaymentViewModel>(sale.Payment);
        var total = sale.Invoice.Totals.Total;
        // The cash given is exactly the total, formatted with Money.Format, so no change is due.
        payment.CashText = JalmeTia.Core.Money.Format(total);
        await payment.CompleteCommand.ExecuteAsync(null);
        var done = Assert.IsType<JalmeTia.Core.Sales.CompletedSale>(payment.Sale);

        // Both vendors' lines are kept on one completed sale, in the order they were entered.
        var kept = Assert.Single(s.Sales.Completed, c => c.Number == done.Number);
        Assert.Equal(["ALJE0", "CARO1"], kept.Lines.Select(l => l.DealerCode));
        Assert.Equal(total, kept.Totals.Total);
        Assert.Contains(kept.Tenders, t => t.Kind == TenderKind.Cash);
        // The receipt printed into the simulated printer's folder, and the drawer was kicked through it.
        var printer = Path.Combine(folder, "devices", "Receipt printer (simulated)");
        // Exactly one receipt file must end with the sale number, searched through every subfolder
        // of the printer folder.
        Assert.Single(Directory.GetFiles(printer, $"* receipt {done.Number}.txt", SearchOption.AllDirectories));
        // The printer's single log file must hold the drawer-kick entry with exactly these bytes
        // as text.
        Assert.Contains("drawer kick 1B 70 00 19 FA",
            File.ReadAllText(Assert.Single(Directory.GetFiles(printer, "devices.log", SearchOption.AllDirectories))));
        // The store search finds it by its number.
        var search = new StoreSearchViewModel(s) { InvoiceText = done.Number.ToString() };
        // Searching by the invoice number gives one row, and its hit is this sale.
        Assert.Equal(done.Number, Assert.Single(search.Rows).Hit.Sale.Number);

        // Enter on the finished sale: the next one starts empty.
        await payment.NextSaleCommand.ExecuteAsync(null);
        Assert.Null(sale.Payment);
        Assert.True(sale.Invoice.IsEmpty);
    }

    [Fact]
    public async Task The_sample_opens_with_past_sales_that_Ctrl_E_lists_and_the_vendor_audit_counts()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);

        // The returns lookup opens on the sample's past sales with rows in it. No answer is
        // queued, so the script cancels it.
        await sale.ReturnsCommand.ExecuteAsync(null);
        Assert.NotEmpty(Assert.IsType<LookupViewModel>(dialogs.Shown[^1]).Rows);
        var audit = new VendorAuditViewModel(s);
        // Over the last 7 days, the audit must find sample sales.
        audit.SelectedPeriod = audit.Periods.Single(p => p.Label == "Last 7 days");
        Assert.False(audit.Audit.IsEmpty);
    }

    [Fact]
    public async Task A_return_with_the_receipt_gives_the_line_back_in_cash_and_records_a_return_of_the_sale()
    {
        var dialogs = new DialogScript();
        var (s, _) = await OpenSampleAsync(dialogs);
        // The sale is recorded directly rather than through the sale screen, to have something to
        // bring back.
        var sold = DialogScript.CashSale(s, "ALJE0", 49.95m);

        var screen = new ReturnViewModel(s, sold);
        var line = Assert.Single(screen.Lines);
        // More than was sold is kept as typed, said, and refused.
        line.RefundText = "2";
        // One was sold, so the message says 1 is left, while the typed 2 stays in the field.
        Assert.StartsWith("Figurine: 1 left to bring back", screen.RefundText, StringComparison.Ordinal);
        await screen.ReturnCommand.ExecuteAsync(null);
        // The over-count is refused, so no return sale is recorded.
        Assert.Null(screen.ReturnSale);

        line.RefundText = "1";
        await screen.ReturnCommand.ExecuteAsync(null);

        // The return points back to the sale's number. For a sale total T, its total and its one
        // tender are both -T.
        var back = Assert.IsType<JalmeTia.Core.Sales.CompletedSale>(screen.ReturnSale);
        Assert.Equal(sold.Number, back.ReturnOf);
        Assert.Equal(-sold.Totals.Total, back.Totals.Total);
        Assert.Equal(-sold.Totals.Total, Assert.Single(back.Tenders).Amount);
        // Nothing is left of the sale to bring back.
        Assert.False(new ReturnViewModel(s, sold).ReturnCommand.CanExecute(null));
    }

    /// <summary>The sample's simulated card terminal, answering at once.</summary>
    private static FakePaymentTerminal Terminal(RegisterServices s)
    {
        // The device is reached through PaymentTerminals.Unguarded and must be the fake terminal.
        // A zero Delay makes it answer with no wait.
        var terminal = Assert.IsType<FakePaymentTerminal>(PaymentTerminals.Unguarded(s.Devices.PaymentTerminal));
        terminal.Delay = TimeSpan.Zero;
        return terminal;
    }

    /// <summary>F9 with the tender given; the payment screen that opens.</summary>
    private static async Task<PaymentViewModel> CheckoutAsync(SaleViewModel sale, TenderChoice tender)
    {
        // F9 passes the tender as the command parameter. A payment screen must then be open, or
        // the type assertion fails.
        await sale.SaleFinishedCommand.ExecuteAsync(tender);
        return Assert.IsType<PaymentViewModel>(sale.Payment);
    }

    /// <summary>Alt-S, then Enter for the next sale: the sale as recorded.</summary>
    private static async Task<CompletedSale> CompleteAsync(PaymentViewModel payment)
    {
        await payment.CompleteCommand.ExecuteAsync(null);
        // The sale is read off the payment screen before Enter starts the next sale.
        var done = Assert.IsType<CompletedSale>(payment.Sale);
        await payment.NextSaleCommand.ExecuteAsync(null);
        return done;
    }

    [Fact]
    public async Task A_split_payment_sends_part_to_the_card_terminal_and_takes_the_rest_in_cash()
    {
        var (s, sale) = await OpenSampleAsync(new DialogScript());
        var terminal = Terminal(s);
        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", "49.95");

        var payment = await CheckoutAsync(sale, TenderChoice.Split);
        // For a total T, 20.00 is taken in cash and T − 20 is sent to the terminal as the card
        // part.
        payment.CashText = "20.00";
        payment.CardAmountText = Money.Format(sale.Invoice.Totals.Total - 20m);
        await payment.SendToTerminalCommand.ExecuteAsync(null);
        var done = await CompleteAsync(payment);

        var card = Assert.Single(done.Tenders, t => t.Kind == TenderKind.Card);
        // The card tender equals the one amount the fake terminal was asked for. Its reference
        // carries the fake's SIM- prefix.
        Assert.Equal(Assert.Single(terminal.Requests).Amount, card.Amount);
        Assert.StartsWith("SIM-", card.Card!.ProcessorReference, StringComparison.Ordinal);
        Assert.Equal(20m, Assert.Single(done.Tenders, t => t.Kind == TenderKind.Cash).Amount);
    }

    [Fact]
    public async Task A_card_whose_answer_was_lost_is_found_by_asking_the_terminal_again_and_not_charged_twice()
    {
        var (s, sale) = await OpenSampleAsync(new DialogScript());
        var terminal = Terminal(s);
        // The first send gets no answer. Asking about that attempt again is set to approve.
        terminal.Behaviour = FakeTerminalBehaviour.Unknown;
        terminal.RecheckBehaviour = FakeTerminalBehaviour.Approve;
        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", "40.00");

        var payment = await CheckoutAsync(sale, TenderChoice.Card);
        await payment.SendToTerminalCommand.ExecuteAsync(null);
        // An unknown answer is not counted as an approved card.
        Assert.False(payment.HasApprovedCards);
        // Alt-C again asks the terminal about the lost answer before anything new is sent.
        await payment.SendToTerminalCommand.ExecuteAsync(null);
        var done = await CompleteAsync(payment);

        Assert.Equal(TenderKind.Card, Assert.Single(done.Tenders).Kind);
        // One request and one recheck show that nothing new was sent. The recheck's approval also
        // clears the attempt from the unresolved list.
        Assert.Single(terminal.Requests);
        Assert.Single(terminal.Rechecks);
        Assert.Empty(s.UnresolvedCards.Open());
    }

    [Fact]
    public async Task A_card_sale_voided_whole_is_voided_on_the_terminal_and_recorded_against_the_sale()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);
        var terminal = Terminal(s);
        // Whole-sale voids are turned on, and an admin PIN is set for the void to ask.
        s.Settings.Store = s.Settings.Store with { SaleVoids = new(true) };
        DialogScript.AdminPin(s, "2468");
        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", "40.00");
        var payment = await CheckoutAsync(sale, TenderChoice.Card);
        await payment.SendToTerminalCommand.ExecuteAsync(null);
        var sold = await CompleteAsync(payment);

        // The PIN answer is queued before the void runs, since the void shows the PIN dialog.
        dialogs.Pin("2468");
        var screen = new VoidSaleViewModel(s, sold) { Reason = "rung up on the wrong card" };
        await screen.VoidCommand.ExecuteAsync(null);

        var voided = Assert.IsType<CompletedSale>(screen.VoidSale);
        Assert.Equal(sold.Number, voided.ReturnOf);
        Assert.Equal(-sold.Totals.Total, voided.Totals.Total);
        // The terminal's single void carries the processor reference of the sale's card tender,
        // which is its first tender.
        Assert.Equal(sold.Tenders[0].Card!.ProcessorReference, Assert.Single(terminal.Voids).Item1.ProcessorReference);
    }

    [Fact]
    public async Task A_return_without_a_receipt_is_approved_by_the_admin_and_paid_back_in_cash()
    {
        var dialogs = new DialogScript();
        var (s, _) = await OpenSampleAsync(dialogs);
        DialogScript.AdminPin(s, "2468");
        var screen = new NoReceiptReturnViewModel(s, "words \"blue bunny\"", "Blue bunny", 9.95m)
        {
            DealerCode = "ALJE0", TypeCode = "ART", Reason = "a gift, no receipt",
        };

        // Two answers are queued: the admin PIN, then the next dialog answered by running its
        // action with gesture C. The return's single tender then proves to be cash.
        dialogs.Pin("2468").Then(d => d.Actions.Single(a => a.Gesture == "C").Command.Execute(null));
        await screen.RecordCommand.ExecuteAsync(null);

        var back = Assert.IsType<CompletedSale>(screen.ReturnSale);
        Assert.NotNull(back.NoReceipt);
        Assert.Equal(TenderKind.Cash, Assert.Single(back.Tenders).Kind);
        Assert.Equal(back.Totals.Total, back.Tenders[0].Amount);
        // The refund is more than the typed 9.95, and the single cash tender equals it.
        Assert.True(back.Totals.Total < -9.95m);
    }

    [Fact]
    public async Task A_gift_card_sold_on_one_sale_is_spent_as_the_tender_of_the_next()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);
        string code = string.Empty;
        // The answer sets the card amount and copies the dialog's new code into the local before
        // accepting. Until the dialog runs, the code stays empty.
        dialogs.Then(d =>
        {
            var card = (GiftCardSaleViewModel)d;
            card.AmountText = "50.00";
            code = card.NewCode;
            d.Accept();
        });
        await sale.GiftCardSaleCommand.ExecuteAsync(null);
        var payment = await CheckoutAsync(sale, TenderChoice.Cash);
        payment.CashText = "50.00";
        // The sale holding only the gift card is paid with exactly 50.00 in cash.
        await CompleteAsync(payment);
        // The digital card's slip printed with the receipt.
        Assert.Equal(0, payment.SlipsUnprinted);
        var account = GiftCardCode.Ref(code);
        // The account is found from the code captured in the dialog, and it holds the 50 loaded.
        Assert.Equal(50m, new BalanceViewModel(s, account).Balance);

        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", "30.00");
        payment = await CheckoutAsync(sale, TenderChoice.GiftCard);
        payment.GiftCardCode = code;
        // The card is applied by its code on the gift-card payment screen.
        payment.ApplyGiftCardCommand.Execute(null);
        var spent = await CompleteAsync(payment);

        // The gift-card tender is drawn from the account that was sold.
        Assert.Equal(account.AccountId, Assert.Single(spent.Tenders, t => t.Kind == TenderKind.GiftCard).StoredValue!.AccountId);
        // For a second sale with total T, the book keeps 50 − T on the card.
        Assert.Equal(50m - spent.Totals.Total, s.StoredValueBook.Balance(account.AccountId));
    }

    /// <summary>Takes what the layaway money screen offers in cash, then closes it.</summary>
    private static void TakeCash(DialogViewModel d)
    {
        ((LayawayMoneyViewModel)d).TakeCommand.Execute(null);
        // The take command records the cash offered. The Enter action then closes the money
        // dialog.
        d.Actions.Single(a => a.Gesture == "Enter").Command.Execute(null);
    }

    /// <summary>
    /// The key is found among the page's actions by its gesture and run as an async command. The
    /// cast fails if that action's command is not async.
    /// </summary>
    private static Task PressAsync(LayawayViewModel page, string key) =>
        ((IAsyncRelayCommand)page.Actions.Single(a => a.Gesture == key).Command).ExecuteAsync(null);

    /// <summary>The sale on screen set aside for the sample customer, with the smallest deposit in cash.</summary>
    private static async Task<Layaway> LayAwayAsync(RegisterServices s, SaleViewModel sale, DialogScript dialogs, string price)
    {
        // The customer is set before the line is posted. Choosing the layaway tender then opens
        // the money dialog, which TakeCash answers.
        sale.SetCustomer(SampleData.Customers[0]);
        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", price);
        dialogs.Then(TakeCash);
        await sale.SaleFinishedCommand.ExecuteAsync(TenderChoice.Layaway);
        // The sale screen empties once the layaway is opened, and the entry message explains a
        // failure.
        Assert.True(sale.Invoice.IsEmpty, sale.EntryMessage);
        // Exactly one open layaway must be in the book.
        return Assert.Single(s.LayawayBook.All(), l => l.Status == LayawayStatus.Open);
    }

    [Fact]
    public async Task A_layaway_opened_from_the_sale_and_paid_off_on_its_page_completes_as_a_sale()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);
        // Layaways are off until switched on in the store settings, so each layaway test turns
        // them on first.
        s.Settings.Store = s.Settings.Store with { Layaways = s.Settings.Store.Layaways with { On = true } };
        var opened = await LayAwayAsync(s, sale, dialogs, "100.00");
        // The deposit taken is the settings' minimum deposit for the layaway's total.
        Assert.Equal(s.Settings.Store.Layaways.MinimumDeposit(opened.Total), opened.Paid);

        var page = new LayawayViewModel(s, opened);
        dialogs.Then(TakeCash);
        await PressAsync(page, "F2");
        // F2 with TakeCash queued pays the rest, so nothing is due. F5 then completes the layaway.
        Assert.Equal(0m, page.Layaway.Due);
        await PressAsync(page, "F5");

        Assert.Equal(LayawayStatus.Completed, s.LayawayBook.Find(opened.Opened.Id).Status);
        // The completed sale is tied to the layaway by its id and carries the layaway's whole
        // total.
        var completed = Assert.Single(s.Sales.Completed, c => c.LayawayOf == opened.Opened.Id);
        Assert.Equal(opened.Total, completed.Totals.Total);
    }

    [Fact]
    public async Task A_layaway_paid_off_completes_as_a_sale_with_a_no_receipt_return_in_the_sales_book()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);
        s.Settings.Store = s.Settings.Store with { Layaways = s.Settings.Store.Layaways with { On = true } };
        DialogScript.AdminPin(s, "2468");
        var back = new NoReceiptReturnViewModel(s, "words \"blue bunny\"", "Blue bunny", 9.95m)
        {
            DealerCode = "ALJE0", TypeCode = "ART", Reason = "a gift, no receipt",
        };
        dialogs.Pin("2468").Then(d => d.Actions.Single(a => a.Gesture == "C").Command.Execute(null));
        // A no-receipt return is recorded first, so the sales book already holds a return when the
        // layaway is paid off.
        await back.RecordCommand.ExecuteAsync(null);
        Assert.NotNull(back.ReturnSale);
        var opened = await LayAwayAsync(s, sale, dialogs, "100.00");

        var page = new LayawayViewModel(s, opened);
        dialogs.Then(TakeCash);
        await PressAsync(page, "F2");
        await PressAsync(page, "F5");

        Assert.Equal(LayawayStatus.Completed, s.LayawayBook.Find(opened.Opened.Id).Status);
    }

    [Fact]
    public async Task A_cancelled_layaway_gives_its_deposit_back_in_cash()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);
        s.Settings.Store = s.Settings.Store with { Layaways = s.Settings.Store.Layaways with { On = true } };
        DialogScript.AdminPin(s, "2468");
        var opened = await LayAwayAsync(s, sale, dialogs, "50.00");

        var page = new LayawayViewModel(s, opened);
        // F8 asks for a reason and then the admin PIN, so the answers are queued in that order.
        dialogs.Type("changed their mind").Pin("2468");
        await PressAsync(page, "F8");

        var cancelled = s.LayawayBook.Find(opened.Opened.Id);
        Assert.Equal(LayawayStatus.Cancelled, cancelled.Status);
        // The last payment on the cancelled layaway gives the deposit back: minus the amount paid,
        // in cash.
        Assert.Equal(-opened.Paid, cancelled.Payments[^1].Tender.Amount);
        Assert.Equal(TenderKind.Cash, cancelled.Payments[^1].Tender.Kind);
    }

    /// <summary>An update desk with one version downloaded and checked, counting the installs asked of it.</summary>
    private sealed class ReadyUpdate : IUpdateDesk
    {
        private readonly UpdateOffer _offer = new("9.0.0", "1.0.0", "Faster end of day.", false);
        public int Installs { get; private set; }
        public UpdateState State { get; } = new();
        public UpdateCheck? LastCheck => null;
        /// <summary>
        /// The events accept and drop handlers, so they are never raised.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        public event EventHandler? HandedOver { add { } remove { } }
        public Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        /// <summary>
        /// Offer returns the offer until Dismiss is called with any version. Ready keeps returning
        /// it, so the install shortcut stays at hand.
        /// </summary>
        private bool _announced;
        public UpdateOffer? Offer() => _announced ? null : _offer;
        public UpdateOffer? Ready() => _offer;
        public void Dismiss(string version) => _announced = true;
        public string? TakeOutcome() => null;

        public Task<UpdateStart> StartUpdateAsync(CancellationToken cancellationToken = default)
        {
            // Each install asked is counted, and it succeeds at once.
            Installs++;
            return Task.FromResult(new UpdateStart(true, null));
        }
    }

    [Fact]
    public async Task A_ready_update_is_offered_on_the_idle_sale_screen_and_Alt_U_starts_its_install()
    {
        var dialogs = new DialogScript();
        var desk = new ReadyUpdate();
        // One answer is queued before boot: the first dialog shown runs its N action.
        var (_, sale) = await OpenSampleAsync(dialogs.Then(d => d.Actions.First(a => a.Gesture == "N").Command.Execute(null)), updates: desk);
        await sale.OfferUpdateIfIdleAsync();

        Assert.Equal("9.0.0", Assert.Single(dialogs.Shown.OfType<UpdateOfferViewModel>()).Offer.Version);
        // Answering N installs nothing. Only the Alt-U shortcut, found by UpdateAtHand's gesture
        // among the active shortcuts, starts the one install.
        Assert.Equal(0, desk.Installs);
        await ((IAsyncRelayCommand)sale.ActiveShortcuts.Single(a => a.Gesture == UpdateAtHand.Gesture).Command).ExecuteAsync(null);
        Assert.Equal(1, desk.Installs);
    }

    [Fact]
    public void A_register_not_activated_on_the_vendors_site_records_no_sale()
    {
        // A fresh database file in a new temporary folder, seeded with sample data but no sales at
        // all.
        var path = Path.Combine(Directory.CreateTempSubdirectory("till-").FullName, "register.db");
        using var stores = SqliteStores.Open(path, 1, 0, SampleData.Store, FakePlugins.Configuration());
        stores.SeedSampleDataIfEmpty(new DateOnly(2026, 5, 12), withDealerSales: false, withSalesHistory: false);
        // The register is moved onto that database and, not being activated, stands read-only.
        var s = DialogScript.Register(new DialogScript()).OnDatabase(stores);

        Assert.True(s.Standing.IsReadOnly);
        // Completing a sale throws RegisterRetiredException, and the database keeps no completed
        // sale.
        Assert.Throws<RegisterRetiredException>(() => DialogScript.CashSale(s, "ALJE0", 40m));
        Assert.Empty(stores.Sales.Completed);
    }

    [Fact]
    public void A_kept_card_attempt_list_with_a_null_entry_loads_its_other_entries()
    {
        string? kept = null;
        // The first list saves its text into the local when an attempt is remembered.
        new UnresolvedCardAttempts(() => null, text => kept = text)
            .Remember("sale 1", new PaymentOutcome.Unknown("no answer"), 40m, "R1");

        // The second list loads "[null," followed by the kept text without its first character,
        // the opening bracket. The result is a list whose first entry is null.
        var loaded = new UnresolvedCardAttempts(() => "[null," + kept![1..], _ => { });

        // The remembered attempt of 40 still loads beside the null entry.
        Assert.Equal(40m, Assert.Single(loaded.Open()).Amount);
    }

    [Fact]
    public void A_sale_with_a_gift_card_and_a_layaway_kept_in_the_database_read_back_when_it_is_opened_again()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("till-").FullName, "register.db");
        var now = new DateTimeOffset(2026, 5, 12, 12, 0, 0, TimeSpan.Zero);
        // Each open uses the same file and a fixed clock, so both sessions see the same now.
        SqliteStores Open() => SqliteStores.Open(path, 1, 0, SampleData.Store, FakePlugins.Configuration(), () => now);
        // The books the sale and layaway screens keep them by, over the database's stores.
        static LayawayBook Layaways(SqliteStores d) => new(d.Layaways, d.Sales, () => d.Settings.Store, d.EndOfDays.Locks);
        var by = new PostedBy(now, "Register 1", Operator.Station("Register 1"));
        var card = GiftCardCode.Ref(GiftCardCode.Generate());
        CompletedSale sold;
        Layaway opened;
        // The using block disposes the stores before the file is opened again, so the second read
        // comes from the file itself.
        using (var stores = Open())
        {
            stores.SeedSampleDataIfEmpty(BusinessDate.Of(now), withDealerSales: false, withSalesHistory: false);
            stores.Settings.Store = stores.Settings.Store with { Layaways = stores.Settings.Store.Layaways with { On = true } };
            var invoice = new Invoice(0m);
            invoice.AddLine(InvoiceLine.Create("CARO1", null, "Blocks, play set", 1, 24.99m), now);
            invoice.AddGiftCard(new GiftCardSale(card, 25m), now);
            // A sale of one line plus a 25 gift card, with 60 tendered against its total.
            sold = stores.Sales.Complete(invoice, new Settlement(invoice.Totals.Total, 60m, 0m, null, []), now, by.StationName);
            var laid = new Invoice(0m);
            laid.SetCustomer(SampleData.Customers[0]);
            laid.AddLine(InvoiceLine.Create("ALJE0", null, "Blue Bunny figurine", 1, 100m), now);
            // The deposit is the minimum for 100, paid in cash, due 30 days after the business
            // date.
            opened = Layaways(stores).Open(laid, new Tender(TenderKind.Cash, stores.Settings.Store.Layaways.MinimumDeposit(100m)),
                BusinessDate.Of(now).AddDays(30), by, by.Operator);
        }

        using var again = Open();
        var kept = Assert.Single(again.Sales.Completed, c => c.Number == sold.Number);
        Assert.Equal(sold.Totals.Total, kept.Totals.Total);
        Assert.Equal(["CARO1"], kept.Lines.Select(l => l.DealerCode));
        // The gift card's balance is rebuilt from the reopened sales and stored-value records, and
        // it comes to 25.
        Assert.Equal(25m, new StoredValueBook(again.Sales, again.StoredValue, () => again.Settings.Store, again.EndOfDays.Locks).Balance(card.AccountId));
        var layaway = Layaways(again).Find(opened.Opened.Id);
        // Status, amount paid and total are compared together as one tuple.
        Assert.Equal((LayawayStatus.Open, opened.Paid, opened.Total), (layaway.Status, layaway.Paid, layaway.Total));
    }
}
