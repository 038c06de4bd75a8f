using System.Globalization;
using System.IO;
using JalmeTia.Core;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.TimeClock;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalmeTia.ViewModels.TimeClock;

/// <summary>
/// The hours worked over a period the operator chooses: this pay period, the last,
/// the month to date, last month, or two dates (F6). For each person it shows the total
/// and the shifts to look at, and who is clocked in now and since when.
/// The rail says F7 - work them out again - F8 - save a CSV for payroll - and F9 - print it.
/// </summary>
public sealed partial class HoursReportViewModel : PrintedReportViewModel
{
    private const string DatesTitle = "Hours worked - dates";

    /// <summary>What became of the last export; "" when none was made.</summary>
    public string ExportStatus { get; private set; } = "";

    /// <summary>The book the report was last worked out from.</summary>
    public ClockBook Book { get; private set; } = new([], []);

    public HoursReportViewModel(RegisterServices services)
        : base(services)
    {
        // Taken once when the report opens; Periods and the date prompts all work from this day.
        Today = BusinessDate.Today(services.Clock);
        Periods = For(Today, services.Settings.Store.TimeClock);
        // This pay period is shown first; assigning it runs the change handler, which builds the
        // first figures.
        SelectedPeriod = Periods[0];
    }

    /// <summary>Today in the store's business date.</summary>
    public DateOnly Today { get; }

    /// <summary>
    /// The periods the report offers, this pay period first, worked out once when the
    /// report is opened.
    /// </summary>
    public IReadOnlyList<ReportPeriod> Periods { get; }

    [ObservableProperty]
    public partial ReportPeriod SelectedPeriod { get; set; }

    public override string Title => "Hours worked";

    protected override string ReadOnlyThen =>
        "This report prints as before; nothing is added or corrected from here.";

    /// <summary>
    /// The periods the report offers: this pay period, the last pay period, the month to
    /// date and last month. The pay periods are those <paramref name="settings"/> give for
    /// <paramref name="today"/>.
    /// </summary>
    public static IReadOnlyList<ReportPeriod> For(DateOnly today, TimeClockSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var (thisFrom, thisTo) = settings.PeriodOf(today);
        var (lastFrom, lastTo) = settings.PeriodBefore(today);
        // The first of today's month; "Month to date" runs from here to today inclusive.
        var monthToDate = new DateOnly(today.Year, today.Month, 1);
        return
        [
            new ReportPeriod(thisFrom, thisTo, "This pay period"),
            new ReportPeriod(lastFrom, lastTo, "Last pay period"),
            new ReportPeriod(monthToDate, today, "Month to date"),
            new ReportPeriod(monthToDate.AddMonths(-1), monthToDate.AddDays(-1), "Last month")
        ];
    }

    /// <summary>The periods, a key each from F2, then dates, refresh and export.</summary>
    protected override IEnumerable<RailAction> ChoiceActions()
    {
        var actions = new List<RailAction>();
        // Keys are F2 upward in list order, so the four periods take F2 to F5; a fifth period
        // would collide with F6 "Dates".
        actions.AddRange(Periods.Select((period, i) => new RailAction(
            $"F{i + 2}", period.Label, new RelayCommand(() => Choose(period), () => !IsPrinting))
        { Help = $"Shows the hours for {period.Label.ToLowerInvariant()}." }));
        actions.Add(new RailAction("F6", "Dates",
            new AsyncRelayCommand(PickDatesAsync, () => !IsPrinting))
            { Help = "Asks for the first and the last day, and shows the hours worked on those days and every day between." });
        actions.Add(new RailAction("F7", "Refresh",
            new RelayCommand(Refresh, () => !IsPrinting))
            { Help = "Works the hours out again - after someone clocks in or out, or the other register's punches arrive." });
        actions.Add(new RailAction("F8", "Export CSV",
            new RelayCommand(Export, () => !IsPrinting))
            { Help = "Saves what is on show as a CSV file for payroll or a spreadsheet - a row per shift with its minutes, and each person's total - "
                     + "in the Exports folder named on screen." });
        return actions;
    }

    private void Choose(ReportPeriod period)
    {
        // A new period clears the note of the last export, so it is not shown against figures it
        // was not made from.
        ExportStatus = "";
        SelectedPeriod = period;
    }

    /// <summary>
    /// Asks for the first day of a report and then for its last, presented in turn, and
    /// shows the hours worked on them and every day between.
    /// </summary>
    public async Task PickDatesAsync()
    {
        // The first day of the report, as the period on show starts; the last day
        // likewise, never earlier than the first.
        var first = new PromptViewModel(DatesTitle,
            "First day (for example 10/19 or 2026-10-19)", SelectedPeriod.From.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            text => DailyCloseViewModel.CheckDay(text, Today));
        // A cancelled dialog, or text that no longer parses, leaves the period on show as it was.
        if (!await Services.Dialogs.ShowAsync(first)
            || DailyCloseViewModel.ParseDay(first.Text, Today) is not { } from)
        {
            return;
        }

        // The check rejects a last day before the first, so once this dialog is accepted, last is
        // never earlier than from.
        var lastPrompt = new PromptViewModel(DatesTitle,
            $"Last day, {from.ToString("d MMM yyyy", CultureInfo.InvariantCulture)} or after", SelectedPeriod.To.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            text => DailyCloseViewModel.CheckDay(text, Today) is { } reason ? reason
                : DailyCloseViewModel.ParseDay(text, Today) is { } to && to < from
                    ? "The last day comes before the first." : null);
        if (!await Services.Dialogs.ShowAsync(lastPrompt)
            || DailyCloseViewModel.ParseDay(lastPrompt.Text, Today) is not { } last)
        {
            return;
        }

        // Goes through Choose, so the export note is cleared and the change handler recalculates.
        Choose(new ReportPeriod(from, last, "Dates chosen"));
    }

    /// <summary>
    /// Works out again who was in and for how long, from the time clock as it is now.
    /// </summary>
    public void Refresh() => OnSelectedPeriodChanged(SelectedPeriod);

    private void Export()
    {
        // The period on show, as a CSV file.
        var period = SelectedPeriod;
        try
        {
            var path = Services.Exports.Save(
                string.Create(CultureInfo.InvariantCulture, $"Hours worked - {period.From:yyyy-MM-dd} to {period.To:yyyy-MM-dd}.csv"),
                HoursReport.Csv(Services.TimeClock.Book(), period.From, period.To));
            ExportStatus = $"Saved {Path.GetFileName(path)} in {Path.GetDirectoryName(path)}.";
            Services.Log.Write("Time clock", $"hours exported: {Path.GetFileName(path)}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ExportStatus = $"The CSV was not saved: {exception.Message}";
        }

        // Rebuilds the figures so the status line picks up ExportStatus, success or failure alike.
        Refresh();
    }

    /// <summary>
    /// Runs whenever SelectedPeriod changes, and Refresh calls it directly so F7 rebuilds with the
    /// same period. Choosing the period already on show raises no change, so that path alone does
    /// not rebuild.
    /// </summary>
    partial void OnSelectedPeriodChanged(ReportPeriod value)
    {
        // Re-read rather than keeping what the clock carried in: a shift may have closed,
        // and a person come on, since these tiles were last worked out.
        Book = Services.TimeClock.Book();
        var period = Book.Between(value.From, value.To);
        // Every shift in the period, for everyone, so the total and the flagged count span all
        // people.
        var shifts = period.SelectMany(row => row.Shifts).ToList();
        var worked = shifts.Sum(shift => shift.Minutes);
        // Taken from the book as a whole, not from the period, so it shows who is clocked in now
        // even when the period lies in the past.
        var clockedIn = Book.ClockedIn;

        var figures = new List<ReportFigure>
        {
            new("Days", $"{value.Label}: {value.Dates}"),
            new("Hours, everyone", $"{ClockMinutes.Text(worked)} ({ClockMinutes.Hours(worked).ToString("0.00", CultureInfo.InvariantCulture)} h)", Emphasis: true)
        };
        figures.AddRange(period.Select(row =>
        {
            var minutes = row.Shifts.Sum(shift => shift.Minutes);
            var flagged = row.Shifts.Count(shift => shift.Flagged);
            return new ReportFigure(
                $"  {row.Person.Name}",
                ClockMinutes.Text(minutes),
                Tone: flagged == 0 ? FigureTone.Plain : FigureTone.Caution,
                Note: flagged == 0 ? "" : $"{flagged} to look at");
        }));
        // Who is still clocked in, and since when.
        figures.Add(new ReportFigure("Clocked in now", clockedIn.Count.ToString(CultureInfo.InvariantCulture), Emphasis: true,
            Note: string.Join(", ", clockedIn.Select(x => $"{x.Person.Name} since {ClockMinutes.Time(x.Shift.In.At)}"))));
        // Counted across all shifts, so it equals the sum of each person's "to look at" notes.
        var flaggedCount = shifts.Count(shift => shift.Flagged);
        figures.Add(new ReportFigure("Shifts to look at", flaggedCount.ToString(CultureInfo.InvariantCulture),
            Tone: flaggedCount == 0 ? FigureTone.Plain : FigureTone.Caution,
            Note: flaggedCount == 0 ? "" : "an admin puts them right in Settings > Time clock"));

        // The sheet that is printed, for the same period.
        var document = HoursReport.For(Book, value.From, value.To,
            $"{value.Label}: {value.Dates}", Services.Settings.Store.StoreName,
            Services.Clock.Now, Services.Settings.Station.StationName);
        Show(document, figures,
            (ExportStatus.Length > 0 ? ExportStatus + " " : "") + (period.Count == 0
                ? $"{value.Label} ({value.Dates}): nobody clocked in."
                : $"{value.Label} ({value.Dates}): {period.Count} {(period.Count == 1 ? "person" : "people")}, {ClockMinutes.Text(worked)} hours. "
                + "F8 saves a CSV for payroll, F9 prints."));
        // The rail commands depend on IsPrinting, so their enabled states are re-read after the
        // report is shown.
        RefreshActions();
    }
}
