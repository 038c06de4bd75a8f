namespace JalmeTia.ViewModels.Reports;

using System.CodeDom.Compiler;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// A summary of sales for any period, from a day to a year, across every register.
/// </summary>
public sealed partial class PeriodSummaryViewModel : PrintedReportViewModel
{
    private const string DatesTitle = "Period sales summary - dates";

    /// <summary>
    /// Creates the period chooser for a register.
    /// </summary>
    public PeriodSummaryViewModel(RegisterServices services)
        : base(services)
    {
        Today = BusinessDate.Today(services.Clock);
        Periods = For(Today);
        // Periods[2] is "Month to date"; setting it here runs OnSelectedPeriodChanged, so the
        // screen opens with a summary already shown. This depends on the order For returns.
        SelectedPeriod = Periods[2];
    }

    /// <summary>
    /// When today is, as a day's books see it.
    /// </summary>
    public DateOnly Today { get; }

    /// <summary>
    /// The periods offered, soonest first.
    /// </summary>
    public IReadOnlyList<ReportPeriod> Periods { get; }


    [ObservableProperty]
    private ReportPeriod selectedPeriod;

    /// <summary>
    /// The figures for the period.
    /// </summary>
    [ObservableProperty]
    public partial PeriodSummary? Sums { get; private set; }

    /// <summary>
    /// The name the screen is given.
    /// </summary>
    public override string Title => "Period sales summary";

    /// <summary>
    /// The periods a register offers, for the day it is on: today and yesterday,
    /// the calendar month and year so far, and the month and year before.
    /// </summary>
    public static IReadOnlyList<ReportPeriod> For(DateOnly today)
    {
        // The first of this month and of this year; stepping back from them gives the previous
        // period. For 15 Mar 2026, last month runs 1 Feb to 28 Feb (month.AddDays(-1)) and last
        // year runs 1 Jan 2025 to 31 Dec 2025.
        var month = new DateOnly(today.Year, today.Month, 1);
        var year = new DateOnly(today.Year, 1, 1);
        return
        [
            ReportPeriod.Day(today, "Today"),
            ReportPeriod.Day(today.AddDays(-1), "Yesterday"),
            new(month, today, "Month to date"),
            new(month.AddMonths(-1), month.AddDays(-1), "Last month"),
            new(year, today, "Year to date"),
            new(year.AddYears(-1), year.AddDays(-1), "Last year"),
        ];
    }

    /// <summary>
    /// One for each period, F2 and onward, then F8 for a range of days chosen one at a time.
    /// </summary>
    protected override IEnumerable<RailAction> ChoiceActions()
    {
        var actions = new List<RailAction>();
        // Keys follow list order from F2, so the six periods take F2 to F7 and leave F8 free for
        // Dates. A seventh period would collide with F8.
        actions.AddRange(Periods.Select(
            (period, i) => new RailAction(
                $"F{i + 2}",
                period.Label,
                new RelayCommand(() => SelectedPeriod = period, () => !IsPrinting))
            {
                Help = "Shows the summary for " + period.Label.ToLowerInvariant() + ".",
            }));
        actions.Add(new(
            "F8",
            "Dates",
            new AsyncRelayCommand(PickDatesAsync, () => !IsPrinting))
        {
            Help = "Asks for the first and the last day, and shows the summary for those "
                + "days and every day between - any run of days.",
        });
        // Returns a copy, so callers never hold the working list.
        return [.. actions];
    }

    /// <summary>
    /// Whether <paramref name="text"/> names a day that exists and is not before <paramref name="from"/>, or why not.
    /// </summary>
    public string? CheckTo(string text, DateOnly from)
    {
        // The day is checked for existence first, because ParseDay is only read once CheckDay has
        // passed it.
        var valid = DailyCloseViewModel.CheckDay(text, Today);
        if (valid != null)
        {
            return valid;
        }

        var to = DailyCloseViewModel.ParseDay(text, Today);
        // An equal first and last day is allowed and gives a one-day range.
        return to < from ? "The last day comes before the first." : null;
    }

    /// <summary>
    /// Asks for the first and the last day and shows the summary for them, and for every day
    /// in between: any stretch of the books, not only one a calendar period covers. Both
    /// days are asked before either is shown, so the last can be checked against the first.
    /// </summary>
    public async Task PickDatesAsync()
    {
        var first = new PromptViewModel(
            DatesTitle,
            "First day (for example 9/1 or 2026-09-01)",
            SelectedPeriod.From.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            text => DailyCloseViewModel.CheckDay(text, Today));
        DateOnly from;
        // A cancelled prompt, or text that does not parse, leaves the selected period as it was.
        if (await Services.Dialogs.ShowAsync(first)
            && DailyCloseViewModel.ParseDay(first.Text, Today) is { } start)
        {
            from = start;
        }
        else
        {
            return;
        }

        var last = new PromptViewModel(
            DatesTitle,
            "Last day, " + from.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + " or after",
            SelectedPeriod.To.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            text => CheckTo(text, from));
        DateOnly to;
        if (await Services.Dialogs.ShowAsync(last)
            && DailyCloseViewModel.ParseDay(last.Text, Today) is { } end)
        {
            to = end;
        }
        else
        {
            return;
        }

        // Setting a new period triggers the recompute even when the dates match the current one,
        // because each period is a new instance.
        SelectedPeriod = new(from, to, "Dates chosen");
    }

    /// <summary>
    /// Every change of period, whether from a key, the dates prompts or the constructor, recomputes
    /// the whole summary from all completed and voided sales and redraws the figures and the
    /// report.
    /// </summary>
    partial void OnSelectedPeriodChanged(ReportPeriod value)
    {
        var voided = Services.Sales.Voided.Select(v => v.Entry);
        // Commission rates and dealers are taken for the billing month of the period's last day,
        // so a range that spans months is billed at that one month's rates.
        var year = BillingMonth.Of(value.To);
        var rates = Services.CommissionRates();
        var sums = PeriodSummary.For(
            Services.Sales.Completed,
            voided,
            value,
            rates.DealersFor(year, Services.Dealers.Search(string.Empty)),
            rates.RuleFor(year, Services.Settings.Store.Commission),
            Services.Corrections.All(),
            Services.DealerBook.PaymentsTaken(),
            Services.LayawayBook.PaymentsTaken(),
            Services.StoredValueBook.Adjustments(),
            code => Services.ItemTypes.Find(code)?.Name,
            rates);
        Sums = sums;

        var day = sums.Totals;
        var figures = new List<ReportFigure>
        {
            new("Sales", sums.SaleInvoices.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Return invoices", sums.ReturnInvoices.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Returned lines", day.ReturnCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Gross sales", Money.Format(day.Gross)),
            new("Discounts", Money.Format(day.Discounts == 0m ? 0m : -day.Discounts)),
            new("Returns", Money.Format(day.Returns == 0m ? 0m : -day.Returns)),
            new("Net sales", Money.Format(day.NetSales)),
            new("Tax collected", Money.Format(day.Tax)),
            new("Taken", Money.Format(day.Taken), true),
            new("Cash", Money.Format(day.Cash)),
            new("Checks", Money.Format(day.Check)),
            new("Cards", Money.Format(day.Card)),
            new("Tendered", Money.Format(day.Tendered), true),
            new("Vendors", sums.Vendors.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
        // The cash discount line only appears when it has some amount, given or given back. It
        // goes straight under Discounts, as part of them.
        if (day.CashDiscounts != 0m || day.CashDiscountsGivenBack != 0m)
        {
            figures.Insert(
                figures.FindIndex(f => f.Label == "Discounts") + 1,
                new("  " + day.CashDiscountName,
                    Money.Format(day.CashDiscounts == 0m ? 0m : -day.CashDiscounts),
                    Note: DailyCloseReport.CashDiscountWho(day)));
        }

        // A difference line is added only when it is nonzero.
        if (day.Difference != 0m)
        {
            figures.Add(new("DIFFERENCE", Money.Format(day.Difference), true));
        }
        // By item type: the types' lines are what each type sold, before the store and
        // cash discounts come off the total above.
        figures.Add(new(
            "By item type",
            Money.Format(sums.LinesNet),
            true,
            "line amounts, before the store and cash discounts"));
        figures.AddRange(sums.ByType.Select(r => new ReportFigure(
            (r.Key.Length == 0 ? "  " : "  " + r.Key + " ") + r.Name,
            Money.Format(r.Net),
            Note: r.CorrectionNote)));

        var report = PeriodSummaryReport.Render(
            sums,
            Services.Settings.Store.StoreName,
            Services.Clock.Now,
            Services.Settings.Station.StationName);
        Show(
            report,
            figures,
            value.Label + " (" + value.Dates + "), every register: "
            + (day.SaleCount == 0
                ? "no sales."
                : $"{(sums.SaleInvoices == 1 ? "1 sale" : $"{sums.SaleInvoices} sales")}, "
                + ReturnedGoods.Text(sums.ReturnInvoices, day.ReturnCount, -day.Returns) + ", "
                + Money.Format(day.NetSales) + " net, " + Money.Format(day.Tax) + " tax, "
                + Money.Format(day.Taken) + " taken."));
    }
}

/// <summary>
/// A figure on the period summary: a label and its value.
/// <paramref name="Emphasis"/> marks a figure that stands out.
/// <paramref name="Tone"/> says whether the figure is shown plain, as a caution or as a danger.
/// <paramref name="Note"/> is read out after the figure, and says what it is about -
/// a correction to a vendor's sales, for example.
/// </summary>
public sealed record ReportFigure(
    string Label,
    string Value,
    bool Emphasis = false,
    string Note = "",
    FigureTone Tone = FigureTone.Plain)
{
    /// <summary>
    /// A drawer reading, as the figure the period summary and day lookup share.
    /// </summary>
    public static ReportFigure From(DrawerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A reading with no value yet shows "not yet". Only the over/short row is emphasised.
        return new(
            row.Label,
            row.Value ?? "not yet",
            Emphasis: row.Label == "Over / short",
            Note: row.Note,
            Tone: row.Tone switch
            {
                DrawerTone.Over => FigureTone.Caution,
                DrawerTone.Short => FigureTone.Danger,
                _ => FigureTone.Plain,
            });
    }

    /// <summary>
    /// The label and the value as one line, for a screen reader: a bare number
    /// names nothing.
    /// </summary>
    public string AccessibleName => Note.Length == 0
        ? Label + ": " + Value
        : $"{Label}: {Value}, {Note}";
}
