using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// The rent report, built when it is asked for. It shows what is still owed for a month against
/// the month-end settlement, and which vendors have paid up since the month ended.
///
/// F6 and Shift+F6 step through each vendor's own page and back to the store's page. F4 switches
/// between every vendor and only the vendors paid up since. F2 and F3 move to the previous and
/// the next month. Displaying it posts nothing.
/// </summary>
public sealed class RentReportViewModel : PrintedReportViewModel
{
    private BillingMonth _month;
    private bool _paidUpOnly;
    private int _vendor = -1;

    /// <summary>The month-end just behind us, which is where the report starts and the furthest
    /// forward it goes: the current month still has its month-end to come.</summary>
    public BillingMonth LastMonth { get; }
    public BillingMonth Month => _month;

    public override string Title => "Rent report";

    public RentReport? Current { get; private set; }

    public bool PaidUpOnly => _paidUpOnly;

    /// <summary>
    /// Any index outside the rows, -1 included, means the store page rather than a vendor.
    /// </summary>
    public RentReportRow? Vendor => _vendor >= 0 && _vendor < Current!.Rows.Count ? Current!.Rows[_vendor] : null;

    protected override IEnumerable<RailAction> ChoiceActions() =>
    [
        new RailAction("F2", "Previous month", new RelayCommand(() => SetMonth(_month.Previous),
            () => !IsPrinting)) { Help = "The month before." },
        new RailAction("F3", "Next month", new RelayCommand(() => SetMonth(_month.Next),
            () => !IsPrinting && _month < LastMonth)) { Help = "The month after, up to the month just ended." },
        new RailAction("F4", "Store / paid up", new RelayCommand(TogglePaidUp,
            () => !IsPrinting)) { Help = "Switches between every vendor and only the vendors who owed at the month-end and have paid up since." },
        new RailAction("F6", "Next vendor", new RelayCommand(() => Turn(1),
            () => !IsPrinting)) { Help = "Shows the next vendor's own page - what they owed, each payment since, and PAID IN FULL once cleared. After the last, the store page again." },
        new RailAction("Shift+F6", "Previous vendor", new RelayCommand(() => Turn(-1),
            () => !IsPrinting), RailTone.Normal, false, "Shift-F6") { Help = "Shows the previous vendor's own page." }
    ];

    public RentReportViewModel(RegisterServices services) : base(services)
    {
        // Today's business date comes from the services clock, so the starting month follows that
        // clock rather than the machine's.
        LastMonth = BillingMonth.Of(BusinessDate.Today(services.Clock)).Previous;
        _month = LastMonth;
        // Refresh must run here so Current is set before anything reads it through the
        // null-forgiving uses below.
        Refresh();
    }

    public void Refresh()
    {
        var book = Services.DealerBook;
        var by = Services.PostedBy();
        // The preview is built even when the month is posted; the report itself decides which
        // figures to use.
        var settlement = book.PreviewSettlement(_month, by);
        Current = RentReport.For(_month, book.Postings(), settlement,
            Services.Dealers.Search(string.Empty), BusinessDate.Today(Services.Clock),
            book.PlannedRent(_month, by));

        // The vendor being displayed may be gone once the report is rebuilt.
        _vendor = System.Math.Min(_vendor, Current.Rows.Count - 1);
        ShowPage();
    }

    private void SetMonth(BillingMonth month)
    {
        // Stepping to another month returns to the store page, since the vendor index belongs to
        // the old month's rows.
        _month = month;
        _vendor = -1;
        Refresh();
    }

    private void TogglePaidUp()
    {
        _paidUpOnly = !_paidUpOnly;
        _vendor = -1;   // A vendor the filter no longer shows must not stay on screen.
        ShowPage();
    }

    protected override ReportMailing Mailing
    {
        get
        {
            var vendor = Vendor;
            // On a vendor's page the mailing goes to that vendor's own address, which may be null
            // if the dealer is no longer found; otherwise the store report mails as usual.
            return vendor is null
                ? base.Mailing
                : ReportMailing.ForVendor("rent-report", Title, vendor.DealerCode,
                    Services.Dealers.Find(vendor.DealerCode)?.Email);
        }
    }

    /// <summary>One step further along, or back when the number is negative, cycling through the
    /// store page and every vendor's.</summary>
    private void Turn(int by)
    {
        // One slot more than the rows, for the store page.
        var slots = Current!.Rows.Count + 1;
        // Index -1 is the store page, so shift by one to cycle over Rows.Count + 1 slots and back.
        // The second modulo keeps a negative step positive: with 3 rows, slots is 4, and Shift+F6
        // from the store gives ((0 - 1) % 4 + 4) % 4 - 1 = 2, the last vendor.
        _vendor = ((_vendor + 1 + by) % slots + slots) % slots - 1;
        ShowPage();
    }

    private void ShowPage()
    {
        var store = Services.Settings.Store.StoreName;
        var station = Services.Settings.Station.StationName;
        // The store page honours the paid-up filter; a vendor's page always shows that vendor in
        // full.
        var print = Vendor is null
            ? DealerAccountReports.RentReportStore(Current!, _paidUpOnly, store, Services.Clock.Now, station)
            : DealerAccountReports.RentReportVendor(Current!, Vendor!, store, Services.Clock.Now, station);

        var report = Current!;
        Show(
            print,
            figures:
            [
                new("Month", _month.Name),
                new("As of", report.AsOf.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)),
                // Not posted means the figures come from the settlement preview.
                new("Status", report.Posted ? "Month posted" : "Month not posted - from the preview",
                    Emphasis: !report.Posted),
                new("Vendors", report.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new("Still owed for the month", Money.Format(report.TotalStillOwed), Emphasis: true),
                new("Paid up since the month-end", report.PaidUp.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
            ],
            summary: $"Rent report for {_month.Name}, as of today - nothing is posted, so print it as often as you like. " +
                     $"Showing {(Vendor is { } on ? $"{on.DealerCode}'s page ({_vendor + 1} of {report.Rows.Count})" : _paidUpOnly ? "only the vendors paid up since" : "the whole store")}; " +
                     $"F4 store / paid up, F6 each vendor, F9 prints.");
    }
}
