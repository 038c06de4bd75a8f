using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Reports;

/// <summary>
/// The money the store owes each vendor, over a chosen stretch.
/// </summary>
public sealed partial class VendorAuditViewModel : DialogViewModel
{
    private readonly RegisterServices _s;

    /// <summary>The stretches on offer: today, yesterday, this week, last seven days, month to date.</summary>
    public IReadOnlyList<ReportPeriod> Periods { get; }

    /// <summary>Which stretch the audit covers. Changing it rebuilds the audit.</summary>
    [ObservableProperty] private ReportPeriod _selectedPeriod;

    [ObservableProperty] public partial VendorAudit Audit { get; private set; }

    /// <summary>The audit's vendor rows, in the order the list shows them.</summary>
    public ObservableCollection<VendorAuditRow> Rows { get; } = [];

    /// <summary>What is drawn, page by page. The same paper the printer gets - one description of the audit.</summary>
    [ObservableProperty] public partial JalmeTia.Core.Reporting.ReportDocument Document { get; private set; }

    /// <summary>The paper split into pages; the preview shows them one at a time.</summary>
    [ObservableProperty] public partial JalmeTia.Core.Reporting.ReportPages Pages { get; private set; }
    public PageNavigator Preview { get; } = new();

    /// <summary>
    /// The same report as lines to read, one line per row, for screens without a canvas and for tests.
    /// </summary>
    public ObservableCollection<string> PreviewLines { get; } = [];

    /// <summary>The selected vendor row.</summary>
    [ObservableProperty] private VendorAuditRow? _selectedRow;

    [ObservableProperty] public partial string PrintStatus { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool PrintFailed { get; private set; }
    [ObservableProperty] public partial bool IsPrinting { get; private set; }
    public IAsyncRelayCommand PrintCommand { get; }
    public IAsyncRelayCommand EmailCommand { get; }

    public VendorAuditViewModel(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;

        // Every stretch is fixed from the business date at the moment the dialog opens. A dialog
        // left open past midnight keeps the earlier day's "Today" until it is opened again.
        var today = BusinessDate.Today(_s.Clock);
        Periods =
        [
            ReportPeriod.Day(today, "Today"),
            ReportPeriod.Day(today.AddDays(-1), "Yesterday"),
            new(StartOfWeek(today), today, "This week"),
            new(today.AddDays(-6), today, "Last 7 days"),
            new(new(today.Year, today.Month, 1), today, "Month to date"),
        ];

        PrintCommand = new AsyncRelayCommand(PrintAsync, () => !IsPrinting);
        // Needs a mail account, and a register that isn't read-only.
        EmailCommand = new AsyncRelayCommand(EmailAsync, () => !IsPrinting && _s.Mail is not null && !_s.Standing.IsReadOnly);

        // Assigning the period runs OnSelectedPeriodChanged, which builds the audit, document and
        // pages. It has to be the last step, after the commands exist and Periods is filled,
        // because Refresh and the rail read both.
        SelectedPeriod = Periods[0];
    }

    public override string Title => "Vendor audit";

    /// <summary>Asks for the right to email the audit to the given address(es).</summary>
    public Func<string, Task<JalmeTia.Core.Security.AuthorizationResult>> EmailApproval =>
        to => _s.Authorization.RequireAsync(JalmeTia.Core.Security.Permission.DealerAccounts, "Email the vendor audit to " + to);

    /// <summary>One line over the list: the stretch, the sales, the returns, the vendors and what they are owed.</summary>
    public string Summary =>
        Audit.IsEmpty
            ? $"{SelectedPeriod.Label} ({SelectedPeriod.Dates}): no sales."
            : $"{SelectedPeriod.Label} ({SelectedPeriod.Dates}): {Audit.SaleCount} sales, "
              + (Audit.ReturnedLines == 0 ? string.Empty : ReturnedGoods.Text(Audit.ReturnCount, Audit.ReturnedLines, Audit.Returns) + ", ")
              + $"{Audit.Rows.Count} vendors, {Money.Format(Audit.GrossSales)} gross, {Money.Format(Audit.NetDue)} owed to vendors.";

    /// <summary>Whether the audit shows commission (<see cref="VendorAudit.ShowsCommission"/>).</summary>
    public bool ShowsCommission => Audit.ShowsCommission;

    /// <summary>What the audit does not include for the period drawn (default: none missing).</summary>
    [ObservableProperty]
    public partial CoverageNote Includes { get; private set; } = CoverageNote.None;

    /// <summary>The report printer's state, for the status line.</summary>
    public string PrinterText => "Report printer " + _s.Devices.ReportPrinter.Status.Message;

    /// <summary>
    /// The audit's rail. F2 onwards pick the stretch, F7 picks one vendor, Enter opens the selected one;
    /// F9 prints, Alt+E emails; PgUp/PgDn turn the pages of a long one.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var actions = new List<RailAction>();
        // The key names run from F2 upward, one per period. The five periods use F2 to F6, which
        // leaves F7 free for "One vendor". A sixth period would collide with it.
        for (var i = 0; i < Periods.Count; i++)
        {
            var period = Periods[i];
            actions.Add(new RailAction(
                $"F{i + 2}", period.Label,
                new RelayCommand(() => SelectedPeriod = period, () => !IsPrinting)));
        }
        actions.Add(new RailAction("F7", "One vendor",
            new AsyncRelayCommand(PickVendorAsync, () => !IsPrinting))
        {
            Help = "Finds a vendor (type the code or part of the name) and shows their own audit for the same days: every line, their account and where it leaves them.",
        });
        actions.Add(new RailAction("Enter", "This vendor",
            new AsyncRelayCommand(OpenSelectedAsync, () => !IsPrinting && SelectedRow is not null))
        {
            Help = "Shows the audit of the vendor whose row is selected: every line behind their row, their account in the same days and where it leaves them.",
        });
        actions.Add(new RailAction("F9", "Print", PrintCommand, RailTone.Primary));
        actions.Add(new RailAction("Alt+E", "Email", EmailCommand)
        {
            Help = "Emails the report on show as a PDF laid out like the printed page - to the address(es) you type or pick, starting with the last ones it went to - from your own mail account or the shop's (Settings > Email). The main register sends it.",
        });
        actions.Add(new RailAction("PageUp", "Previous page", Preview.PreviousCommand, RailTone.Normal, KeyLabel: "PgUp"));
        actions.Add(new RailAction("PageDown", "Next page", Preview.NextCommand, RailTone.Normal, KeyLabel: "PgDn"));
        actions.Add(new RailAction("Esc", "Close", new RelayCommand(Cancel)));
        return actions;
    }

    /// <summary>
    /// Enter: the selected vendor's audit (a second dialog). A vendor no longer on file is shown by the row's
    /// own code, name and booth.
    /// </summary>
    public Task OpenSelectedAsync()
    {
        var row = SelectedRow;
        if (row is null) return Task.CompletedTask;
        var dealer = _s.Dealers.Find(row.DealerCode)
            ?? new Dealer(row.DealerCode, row.DealerName, row.Booth, true, null,
                null, null, null, null, null, null, null, null, null, null);
        return OpenVendorAsync(dealer);
    }

    /// <summary>F7: pick one vendor, then audit that one for the same days.</summary>
    public async Task PickVendorAsync()
    {
        // The picker starts on the selected row's vendor, or on no vendor when nothing is
        // selected.
        var picker = DealerAccountFlows.DealerPicker(_s, "Vendor audit - which vendor?", SelectedRow?.DealerCode ?? string.Empty);
        if (!await _s.Dialogs.ShowAsync(picker)) return;
        if (picker.SelectedValue is Dealer dealer) await OpenVendorAsync(dealer);
    }

    private Task OpenVendorAsync(Dealer dealer)
        => _s.Dialogs.ShowAsync(new OneVendorAuditViewModel(_s, dealer, Periods, SelectedPeriod));

    private void Refresh()
    {
        // commission rates and vendors as they stood in the billing month the period ends in
        var month = JalmeTia.Core.DealerAccounts.BillingMonth.Of(SelectedPeriod.To);
        var rates = _s.CommissionRates();
        // Dealers.Search(string.Empty) is every vendor.
        Audit = VendorAudit.For(_s.Sales.Completed, rates.DealersFor(month, _s.Dealers.Search(string.Empty)),
            rates.RuleFor(month, _s.Settings.Store.Commission), SelectedPeriod, _s.Corrections.All(),
            rates);

        var coverage = _s.Coverage();
        Includes = CoverageNote.From(coverage);
        // Document is built before Pages, and Pages before Preview, because each one is derived
        // from the one before. The printer and the email use this same Document, so what is sent
        // always matches what is on screen.
        Document = VendorAuditReport.Render(Audit, _s.Settings.Store.StoreName, _s.Clock.Now, _s.Settings.Station.StationName)
            .WithCoverage(coverage.Lines());
        // In sample mode the stamped copy replaces Document, so printing and emailing both carry
        // the mark as well.
        Document = _s.SampleMode ? Core.DemoMark.Stamp(Document) : Document;
        Pages = ReportPageLayout.Paginate(Document);
        Preview.Show(Pages);
        Rows.Clear();
        foreach (var row in Audit.Rows) Rows.Add(row);
        PreviewLines.Clear();
        foreach (var line in Document.Lines) PreviewLines.Add(line);

        // A new audit clears the result of the last print or email, so an old message is never
        // shown beside a different report.
        PrintStatus = string.Empty;
        PrintFailed = false;
        // Summary, ShowsCommission and PrinterText are computed properties and raise no change
        // notice themselves, so each is raised by hand here.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ShowsCommission));
        OnPropertyChanged(nameof(PrinterText));
    }

    private async Task PrintAsync()
    {
        // IsPrinting disables every rail action except Esc and the page keys while a print is
        // running. The finally block resets it even if PrintAsync throws.
        IsPrinting = true;
        try
        {
            var result = await _s.Devices.ReportPrinter.PrintAsync(Document);
            PrintFailed = !result.Succeeded;
            PrintStatus = result.Succeeded
                ? $"Printed on {_s.Devices.ReportPrinter.DisplayName}. F9 prints another copy."
                : $"The report did not print: {result.Message} F9 tries again.";
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>Alt+E: emails the report on show, once approved.</summary>
    private async Task EmailAsync()
    {
        // Email reuses IsPrinting, so printing and emailing never overlap and the period cannot
        // change while a send is in progress.
        IsPrinting = true;
        try
        {
            var result = await ReportEmail.SendAsync(
                _s, Document, new JalmeTia.Core.Email.ReportMailing("vendor-audit", Title), EmailApproval);
            // An empty Said means there is nothing to report, for example when the send was
            // cancelled or not approved. In that case the previous status stays on screen.
            if (result.Said.Length > 0) { PrintStatus = result.Said; PrintFailed = result.Failed; }
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>Monday of the week <paramref name="day"/> is in.</summary>
    private static DateOnly StartOfWeek(DateOnly day) => day.AddDays(-((int)day.DayOfWeek + 6) % 7);

    /// <summary>
    /// Any change of period rebuilds everything, including the rows. SelectedRow may then point at
    /// a row that is no longer in the list.
    /// </summary>
    partial void OnSelectedPeriodChanged(ReportPeriod value) => Refresh();

    /// <summary>Enter needs a selected row, so the rail's commands are asked again.</summary>
    partial void OnSelectedRowChanged(VendorAuditRow? value) => RefreshActions();

    /// <summary>
    /// Every rail command checks IsPrinting, so each change asks them all to re-evaluate whether
    /// they can run.
    /// </summary>
    partial void OnIsPrintingChanged(bool value) => RefreshActions();
}
