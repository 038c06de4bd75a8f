using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Reports;

/// <summary>The owner's view of one vendor over a chosen period: every line of their goods, the net they are due, and their
/// account statement with its opening balance, entries and closing balance. Printed or shown as a report like the rest, with
/// its own report to email.</summary>
/// <remarks>It runs the selected period's completed sales, the commission rates in effect for that period's month, the
/// corrections and the vendor's account through the audit. Nothing is saved: closing the report leaves no trace.</remarks>
public sealed partial class OneVendorAuditViewModel : PrintedReportViewModel
{
    private Dealer _dealer;

    /// <summary>Builds the view for one vendor over the period given, with the shop's windows to pick another from.</summary>
    /// <param name="services">The till's services.</param>
    /// <param name="dealer">The vendor to audit.</param>
    /// <param name="periods">The windows to choose from.</param>
    /// <param name="period">The window to show first.</param>
    public OneVendorAuditViewModel(
        RegisterServices services, Dealer dealer, IReadOnlyList<ReportPeriod> periods, ReportPeriod period) : base(services)
    {
        // Only the vendor and the list are checked; the period is taken as given and its first
        // assignment already builds the audit.
        ArgumentNullException.ThrowIfNull(dealer);
        ArgumentNullException.ThrowIfNull(periods);

        Periods = periods;
        _dealer = dealer;
        // Set last, after Periods and the vendor: the generated change hook calls Refresh, which
        // reads both, so this assignment builds and shows the first audit.
        SelectedPeriod = period;
    }

    /// <summary>The vendor the audit is of.</summary>
    public Dealer Dealer => _dealer;

    /// <summary>The audit itself; null until the first one is built.</summary>
    [ObservableProperty]
    public partial OneVendorAudit? Audit { get; private set; }

    /// <summary>The window the report is over, the one the owner picks.</summary>
    [ObservableProperty]
    public partial ReportPeriod SelectedPeriod { get; set; }

    /// <summary>The windows to pick another from.</summary>
    public IReadOnlyList<ReportPeriod> Periods { get; }

    /// <inheritdoc />
    public override string Title => "Vendor audit - " + Dealer.Code;

    /// <summary>The vendor-audit mailing, addressed to the email on this vendor's file, or to the one the view holds when the
    /// vendor is no longer on file.</summary>
    protected override ReportMailing Mailing
    {
        get
        {
            // The vendor is looked up again so a changed email on file wins over the copy this
            // view was opened with; a vendor no longer on file falls back to that copy.
            Dealer? onFile = Services.Dealers.Find(Dealer.Code);

            return ReportMailing.ForVendor("vendor-audit", "Vendor audit", Dealer.Code, (onFile ?? Dealer).Email);
        }
    }

    /// <summary>Authority asked for on the Email button: sending a vendor's own account statement straight off this form.</summary>
    protected override Func<string, Task<AuthorizationResult>> EmailApproval =>
        to => Services.Authorization.RequireAsync(Permission.DealerAccounts, "Email " + Dealer.Code + "'s vendor audit to " + to);

    /// <inheritdoc />
    protected override string EmailSubject =>
        $"{Services.Settings.Store.StoreName}: vendor audit for {Dealer.Code}, {SelectedPeriod.Dates}";

    /// <summary>One action for each period, then one to pick another vendor to audit.</summary>
    protected override IEnumerable<RailAction> ChoiceActions()
    {
        List<RailAction> actions = [];
        // Periods take keys from F2 on in list order, so the first is F2; a list longer than five
        // runs into F7, the key the vendor picker also uses.
        actions.AddRange(Periods.Select((period, i) => new RailAction(
            $"F{i + 2}",
            period.Label,
            new RelayCommand(() => SelectedPeriod = period, () => !IsPrinting))
        {
            Help = "Shows this vendor's audit for " + period.Label.ToLowerInvariant() + ".",
        }));
        actions.Add(new RailAction(
            "F7",
            "Other vendor",
            new AsyncRelayCommand(PickVendorAsync, () => !IsPrinting))
        {
            Help = "Finds another vendor (type the code or part of the name) and shows their audit for the same days.",
        });

        return actions;
    }

    /// <summary>Asks which vendor to audit next, over the same period. Cancelling leaves the audit as it was.</summary>
    public async Task PickVendorAsync()
    {
        LookupViewModel picker = DealerAccountFlows.DealerPicker(Services, "Vendor audit - which vendor?", string.Empty);
        // Only a confirmed pick that yields a Dealer replaces the vendor; cancelling or any other
        // value leaves the current audit untouched.
        if (await Services.Dialogs.ShowAsync(picker) && picker.SelectedValue is Dealer dealer)
        {
            _dealer = dealer;
            // Dealer and Title are computed from the field, so their change has to be raised by
            // hand before the rebuild.
            OnPropertyChanged(nameof(Dealer));
            OnPropertyChanged(nameof(Title));
            // The period is unchanged, so the rebuild is asked for directly rather than through
            // the period's change hook.
            Refresh();
        }
    }

    /// <summary>Rebuilds the audit from the completed sales, the vendors, the corrections and the vendor's account, then shows
    /// it.</summary>
    public void Refresh()
    {
        ReportPeriod period = SelectedPeriod;
        // Commission rates are taken for the month holding the period's last day; a period
        // spanning two months is priced wholly at the later month's rates.
        var month = JalmeTia.Core.DealerAccounts.BillingMonth.Of(period.To);
        CommissionHistory rates = Services.CommissionRates();

        // Every vendor on file, found with an empty search, goes in alongside this one; the audit
        // picks out this vendor by code.
        OneVendorAudit audit = OneVendorAudit.For(
            Services.Sales.Completed,
            rates.DealersFor(month, Services.Dealers.Search(string.Empty)),
            rates.RuleFor(month, Services.Settings.Store.Commission),
            period,
            Services.Corrections.All(),
            Dealer.Code,
            Dealer.Name,
            Services.DealerBook.Ledger(Dealer.Code),
            Services.DealerBook.Booths.Current(),
            rates);
        Audit = audit;

        // The sheet may be null, as when the vendor has no sales in the period; the sales figures
        // then show zero and the optional lines are left out.
        VendorAuditRow? sheet = audit.Row;
        var figures = new List<ReportFigure>
        {
            new("Lines", audit.Lines.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), false, string.Empty, FigureTone.Plain),
            new("Items", (sheet?.ItemsSold ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture), false, string.Empty, FigureTone.Plain),
            new("Gross", Money.Format(sheet?.GrossSales ?? decimal.Zero), false, string.Empty, FigureTone.Plain),
        };

        if (sheet is not null && sheet.Returns != decimal.Zero)
        {
            figures.Add(new ReportFigure("  of which given back", Money.Format(sheet.Returns), false, string.Empty, FigureTone.Plain));
        }

        if (sheet is not null && sheet.Corrections != decimal.Zero)
        {
            figures.Add(new ReportFigure("  of which moved by corrections", Money.Format(sheet.Corrections), false, string.Empty, FigureTone.Plain));
        }

        if (sheet is not null && audit.Audit.ShowsCommission)
        {
            // Commission is shown negated, as an amount taken off the vendor's gross.
            figures.Add(new ReportFigure("Commission", Money.Format(-sheet.Commission), false, string.Empty, FigureTone.Plain));
        }

        figures.Add(new ReportFigure("Net due from sales", Money.Format(audit.NetDue), true, string.Empty, FigureTone.Plain));
        figures.Add(new ReportFigure("Account at the start", DealerAccountText.Balance(audit.Account.Opening), false, string.Empty, FigureTone.Plain));
        figures.Add(new ReportFigure("Account entries", audit.Account.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), false, string.Empty, FigureTone.Plain));
        figures.Add(new ReportFigure("Account at the end", DealerAccountText.Balance(audit.Account.Closing), false, string.Empty, FigureTone.Plain));

        if (audit.Account.DepositHeld != decimal.Zero)
        {
            figures.Add(new ReportFigure("Deposit held", Money.Format(audit.Account.DepositHeld), false, "held, not owed", FigureTone.Plain));
        }

        // The amount is shown without sign; its direction is carried by the label from Standing,
        // so a zero reads "Nothing owed".
        figures.Add(new ReportFigure(Standing(audit), Money.Format(Math.Abs(audit.Standing)), true, "not a settlement", FigureTone.Plain));

        Show(
            OneVendorAuditReport.Render(audit, Services.Settings.Store.StoreName, Services.Clock.Now, Services.Settings.Station.StationName),
            figures,
            Dealer.Code + " " + Dealer.Name + " - " + period.Label + " (" + period.Dates + "): " + (audit.Lines.Count == 0
                ? "no sales"
                : audit.Lines.Count + " lines, " + Money.Format(audit.NetDue) + " net due") + ", " + audit.Account.Rows.Count
                + " account entries; " + Standing(audit).ToLowerInvariant() + " " + Money.Format(Math.Abs(audit.Standing))
                + ". Esc goes back to every vendor.",
            drawerHeading: string.Empty);
    }

    /// <summary>
    /// Every change of period, whether from a key or from the constructor, rebuilds the whole
    /// audit.
    /// </summary>
    partial void OnSelectedPeriodChanged(ReportPeriod value) => Refresh();

    /// <summary>The label of the standing figure, in the register's own terms.</summary>
    private static string Standing(OneVendorAudit audit)
    {
        // Positive standing means the shop owes the vendor, negative means the vendor owes the
        // shop.
        if (audit.Standing > decimal.Zero)
        {
            return "The shop owes them";
        }

        if (audit.Standing < decimal.Zero)
        {
            return "They owe the shop";
        }

        return "Nothing owed";
    }
}
