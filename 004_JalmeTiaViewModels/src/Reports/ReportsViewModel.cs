using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using JalmeTia.Core;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Reporting;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Layaways;
using JalmeTia.ViewModels.Sync;
using JalmeTia.ViewModels.StoredValue;
using JalmeTia.ViewModels.TimeClock;

namespace JalmeTia.ViewModels.Reports;

/// <summary>
/// The whole store's reports in one place, chosen with a letter - or its number - and the arrows and
/// <c>Enter</c>. The chosen entry is handed back through <see cref="Chosen"/>.
/// </summary>
public sealed partial class ReportsViewModel : DialogViewModel
{
    public string ReadOnlyText { get; private set; } = string.Empty;

    public ReportsViewModel(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Vendor accounts opens its own work flow, so that entry carries a Flow to run beside the
        // screen it would open.
        var books = new List<ReportEntry>
        {
            new ReportEntry("A", 1, "Vendor audit", "Money per vendor for a period: gross, any commission, and what each vendor is owed. What accounting is handed.", () => new VendorAuditViewModel(services), DirectKey: "Ctrl-R"),
            new ReportEntry("T", 2, "Sales tax summary", "Taxable and untaxed sales and the tax per authority for a period - the figures the sales tax return asks for.", () => new TaxSummaryViewModel(services)),
            new ReportEntry("Z", 3, "Daily close (X / Z report)", "One day's takings at this register or every register: discounts, returns, tax, cash, checks and cards, the opening float and what the drawer should hold, and the Z report.", () => new DailyCloseViewModel(services)),
            new ReportEntry("D", 4, "Vendor accounts", "A vendor's account: balance, rent and charges, payments, deposit - with the statement to print. Take a payment, charge, credit or reverse.", () => JalmeTia.ViewModels.DealerAccounts.DealerAccountFlows.DealerPicker(services, "Vendor accounts - whose account?", "Last named: ") ?? null) { Flow = () => JalmeTia.ViewModels.DealerAccounts.DealerAccountFlows.OpenAccountAsync(services) },
            new ReportEntry("S", 5, "Month-end settlement", "Once a month: each vendor's net sales against their rent and charges, and the checks to write - previewed, then posted, with every statement.", () => new SettlementViewModel(services)),
            // List and add vendors off the menu, not only off a charge or a settlement - a store with a
            // new tenant, or one that only wants to read who is on the books, was two menus away from
            // the vendor book (2026-07-21).
            new ReportEntry("L", 6, "Vendors", "Every vendor: add a new one (F2), or change one's name, address, phone or active - and commission, when per-vendor rates are on (Enter) - without starting a sale.", () => JalmeTia.ViewModels.Dealers.DealerFlows.DealerList(services)),
            new ReportEntry("C", 7, "Vendor checks", "Print a settled month's vendor checks on the check stock, numbered from the first sheet loaded; reprint a spoiled run, print one check, void a number.", () => new CheckRunViewModel(services)),
            // The audit a lost check question is found in, and a reprint is judged against.
            new ReportEntry("R", 8, "Check register", "Every vendor check number used: vendor, amount, date and settlement, with voids, reprints and gaps.", () => new CheckRegisterViewModel(services)),
            // Where every vendor stands on the month just settled - what they owe, what has come in since,
            // what they still owe - run any day, printed any number or no number of times; it posts nothing.
            new ReportEntry("E", 9, "Rent report", "Where every vendor stands on the month just ended: what they owed once it was settled, what has come in since, what they owe now - the whole store, only those paid up since, or one vendor's page. Print it any day; nothing is posted.", () => new RentReportViewModel(services)),
        };
        // The gift card and store credit books' own report: values out the door and anything spent
        // below zero. Shown only when the shop keeps either book.
        if (services.Settings.Store.GiftCards.On || services.Settings.Store.AllowStoreCredit)
            books.Add(new ReportEntry("G", 0, "Gift cards and store credit", "What the store owes on gift cards and store credit, each card's and customer's balance, and anything spent below zero. Check a card; issue or change credit.", () => new StoredValueReportViewModel(services)));
        // The first nine are numbered 1 to 9 in this order, which is also the order of the
        // numkeys; the gift card entry, when present, follows them with 0.
        Reports = new ReadOnlyCollection<ReportEntry>(books);

        // Layaways have a switch of their own - it decides whether the Layaways past due
        // entry shows at all, the way gift cards and store credit do.
        var readings = services.Settings.Store.Layaways.On
            ? new[] { new ReportEntry("O", null, "Layaways past due", "Open layaways past their own pick-up-by day, the longest first, with the customer's phone and what is still to pay - to print and call round.", () => new OverdueLayawaysViewModel(services)) }
            : System.Array.Empty<ReportEntry>();
        // Reports is wrapped, then replaced by plain arrays here and below, so the order is always
        // the numbered entries, then layaways, then the lettered ones, then any roll-back entry.
        Reports = Reports.Concat(readings).Concat(new[]
        {
            new ReportEntry("P", null, "Period sales summary", "Any run of days, the whole store: sales and returns, discounts, tax collected, what was taken and how, and the sales by item type, Tax Code and vendor.", () => new PeriodSummaryViewModel(services)),
            new ReportEntry("N", null, "1099s at year end", "Every vendor paid in a year - settlement and advance checks - and who gets a 1099 (the NEC or the MISC, as the shop chose): the list, the 1096 worksheet, each vendor's Copy B, Copy 2 and payer's copy to print and record, and a CSV for filing software.", () => new Form1099ViewModel(services)),
            new ReportEntry("H", null, "Hours worked (time clock)", "Each person's hours from the time clock for a pay period or any dates: every shift's in and out, totals, who is clocked in now, shifts missing a clock out flagged - to print, email or save as a CSV for payroll.", () => new HoursReportViewModel(services)),
            new ReportEntry("W", null, "End of Day (whole store)", "Once every register's Z report is in: the whole store's day, combined and printed. Until then it says whose Z reports are missing.", () => new EndOfDayViewModel(services)),
        }).ToArray();

        // A backup that is put on or rolled back on THIS register moved sales and reports out of
        // the books - kept where the operator is told so, as its own report.
        var setAside = services.Restore?.ArchiveReports(services.Clock.Now, services.Settings.Station.StationName);
        // A null Restore or an empty archive both leave the roll-back entry off the menu.
        if (setAside != null && setAside.Count > 0)
            Reports = Reports.Concat(new[]
            {
                new ReportEntry("X", null, "Set aside by a roll-back", "What rolling the shop back to a backup set aside on this register - sales with their invoice numbers, payments, checks, edits - to re-enter what matters.", () => new RollbackArchiveViewModel(services)),
            }).ToArray();

        // The nudge is worked out only when layaways are on; otherwise it stays empty so nothing
        // about layaways shows.
        NudgeText = services.Settings.Store.Layaways.On ? LayawayOverdue.Nudge(LayawayOverdue.PastDue(services.LayawayBook.All(), BusinessDate.Today(services.Clock)), BusinessDate.Today(services.Clock)) : string.Empty;
        // A report is all reading (2026-07-11): no sale, sign-off, posting, check or add sits beneath.
        ReadOnlyText = ReadOnlyRegister.Note(services, "Every report opens and prints; nothing is taken, posted, printed as a check, added or changed from them here.");
        // The constructor always adds at least nine entries, so the first one can be highlighted
        // without a check.
        SelectedReport = Reports[0];
        // Close goes only into Choices, after every report, so the arrows and Tab can reach it but
        // BuildActions, which walks Reports, gives it no letter or numkeys; Esc has its own
        // action.
        Choices = Reports.Concat(new[] { new ReportEntry("Esc", 0, "Close", "Back to the sale screen.", () => null) }).ToArray();
    }

    /// <summary>Every report, in the order the menu shows them - numbered 1-9 and then lettered - with
    /// Close last.</summary>
    public IReadOnlyList<ReportEntry> Choices { get; }

    /// <summary>
    /// Picks the report a menu row hands over; a <c>null</c> parameter does nothing.
    /// </summary>
    public IRelayCommand<ReportEntry?> TakeCommand => _take ??= new RelayCommand<ReportEntry?>(r => { if (r is not null) Choose(r); });
    private IRelayCommand<ReportEntry?>? _take;

    public override string Title => "Reports";
    public string NudgeText { get; }
    public IReadOnlyList<ReportEntry> Reports { get; }

    [ObservableProperty]
    private ReportEntry selectedReport = null!;

    /// <summary>
    /// The report that was picked, or <c>null</c> when the menu was closed - what the Reports panel hands back
    /// through the dialog result, so its caller can open it with the services it holds.
    /// </summary>
    public ReportEntry? Chosen { get; private set; }

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var actions = new List<RailAction>();
        foreach (var report in Reports)
        {
            // One command is shared by the letter and both number keys, so each of them opens the
            // same report.
            var run = new RelayCommand(() => Choose(report));
            actions.Add(new RailAction(report.Letter, report.Name, run) { Help = report.Description });
            // A numbered report also answers to its own number (1 vendor audit ... 9 rent report),
            // entered both ways: WPF reports the top-row digits as D3 and the numeric pad's own as
            // NumPad3 (2026-07-17).
            if (report.Number is int number)
            {
                // The top-row digits arrive as D1 to D9 and the numeric pad as NumPad1 to NumPad9,
                // so each number needs both actions; the last argument shows the plain digit as
                // the key.
                actions.Add(new RailAction($"D{number}", report.Name, run, RailTone.Normal, false, $"{number}") { Help = report.Description });
                actions.Add(new RailAction($"NumPad{number}", report.Name, run, RailTone.Normal, false, $"{number}") { Help = report.Description });
            }
        }
        actions.AddRange(new[]
        {
            // Up/Down stop at either end; Tab/Shift-Tab go round.
            new RailAction("Up",        "Previous report", new RelayCommand(() => Move(-1)))       { Help = "Highlights the report above." },
            new RailAction("Down",      "Next report",     new RelayCommand(() => Move(1)))        { Help = "Highlights the report below." },
            new RailAction("Tab",       "Next report",     new RelayCommand(() => Move(1, wrap: true))) { Help = "Highlights the next report; after the last, the first." },
            new RailAction("Shift+Tab", "Previous report", new RelayCommand(() => Move(-1, wrap: true)), KeyLabel: "Shift-Tab") { Help = "Highlights the previous report; before the first, the last." },
            new RailAction("Enter",     "Open",        new RelayCommand(() => Choose(SelectedReport)), RailTone.Primary) { Help = "Opens the highlighted report." },
            new RailAction("Esc",       "Close",       new RelayCommand(Cancel))  { Help = "Back to the sale screen." },
        });
        return actions;
    }

    /// <summary>One step through the list - spent at either end when there is no other report that way - or,
    /// with <paramref name="wrap"/>, on round to the other end of the list (Tab / Shift-Tab).</summary>
    private void Move(int by, bool wrap = false)
    {
        // If SelectedReport is not in Choices, IndexOf gives -1, so a step of +1 lands on the
        // first row.
        var i = Choices.ToList().IndexOf(SelectedReport) + by;
        // With wrap, the double modulo keeps the index in range when it goes negative: from row 0
        // with 11 choices, -1 becomes ((-1 % 11) + 11) % 11 = 10. Without wrap it is clamped, so a
        // step past either end stays put.
        SelectedReport = Choices[wrap ? ((i % Choices.Count) + Choices.Count) % Choices.Count : Math.Clamp(i, 0, Choices.Count - 1)];
    }

    private void Choose(ReportEntry report)
    {
        SelectedReport = report;
        // Picking Close cancels and leaves Chosen null, which is how the caller tells that the
        // menu was closed.
        if (report.IsClose) { Cancel(); return; }
        // Chosen is set before Close(true), so the caller sees it as soon as the dialog result
        // comes back.
        Chosen = report;
        Close(true);
    }
}
/// <summary>
/// The sales tax summary screen: the taxable and untaxed splits and the tax per authority for a
/// period, with the periods on F2 onward; <c>Print</c> sends it and <c>Esc</c> closes.
/// </summary>
public sealed partial class TaxSummaryViewModel : PrintedReportViewModel
{
    public TaxSummaryViewModel(RegisterServices services) : base(services)
    {
        // Periods[0] is taken without a check, so ForTax has to return at least one period.
        Periods = ReportPeriods.ForTax(BusinessDate.Today(services.Clock));
        // Setting the first period here runs OnSelectedPeriodChanged, which fills Tax and the
        // figures before the screen is first shown.
        SelectedPeriod = Periods[0];
    }

    public override string Title => "Sales tax summary";
    public IReadOnlyList<ReportPeriod> Periods { get; }

    [ObservableProperty] private ReportPeriod selectedPeriod = null!;
    [ObservableProperty] public partial TaxSummary Tax { get; private set; }

    /// <summary>
    /// F1 is not used for periods; the first period is on F2, the second on F3, and so on. While a
    /// print is running, the period keys are turned off.
    /// </summary>
    protected override IEnumerable<RailAction> ChoiceActions() =>
        Periods.Select((period, i) => new RailAction($"F{i + 2}", period.Label, new RelayCommand(() => SelectedPeriod = period, () => !IsPrinting), RailTone.Normal, true)
        {
            Help = "Shows the tax for " + period.Label.ToLowerInvariant() + ".",
        });

    partial void OnSelectedPeriodChanged(ReportPeriod value)
    {
        // A lay-by whose final payment was taken in the period reports as a sale of the period,
        // like product leaving the store (2026-07-09).
        var sum = TaxSummary.For(Services.Sales.Completed, value, Services.LayawayBook.All());
        Tax = sum;
        var figures = new List<ReportFigure>
        {
            new("Sales", sum.SaleCount.ToString(CultureInfo.InvariantCulture)),
            new("Gross sales", Money.Format(sum.NetSales)),
            new("Taxable sales", Money.Format(sum.TaxableSales)),
            new("Not taxed", Money.Format(sum.NonTaxableSales)),
        };
        // There is one line for each authority, with its rate shown to at most four decimals and
        // no trailing zeros, so 6.25 shows as "6.25%" and 7 as "7%". The invariant culture always
        // uses a dot as the decimal mark.
        figures.AddRange(sum.Authorities.Select(a => new ReportFigure(
            a.AuthorityName + " " + a.Percent.ToString("0.####", CultureInfo.InvariantCulture) + "%", Money.Format(a.Tax))));
        // The total comes after the per-authority lines and is marked IsTotal so it reads as their
        // sum.
        figures.Add(new ReportFigure("Tax collected", Money.Format(sum.Tax), Emphasis: true));
        Show(TaxSummaryReport.Render(sum, Services.Settings.Store.StoreName, Services.Clock.Now, Services.Settings.Station.StationName), figures,
            sum.SaleCount == 0
                ? value.Label + " (" + value.Dates + "): no sales."
                : $"{value.Label} ({value.Dates}): {sum.SaleCount} sales, {Money.Format(sum.TaxableSales)} taxable, {Money.Format(sum.Tax)} tax collected.");
    }
}
