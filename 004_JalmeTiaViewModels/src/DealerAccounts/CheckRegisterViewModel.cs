/*
 * Shows one checkbook's check register as a report with summary figures, and lets the user choose
 * the days it covers, switch checkbooks, reread it and save it as a CSV. Three fields hold the
 * state: a period index, a typed date range and a checkbook index. Each command that changes one
 * clears the export message and calls Refresh, which rereads the register and rebuilds the report,
 * the figures and the status line. A record at the end turns one due check into the text a list
 * row shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Reporting;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.DealerAccounts;

public sealed class CheckRegisterViewModel : PrintedReportViewModel
{
    private const string DatesTitle = "Check register - dates";

    private int _periodIndex; // 0 = the days typed with F3, or none (every number)

    /// <summary>
    /// The range typed with F3. It is read only while _periodIndex is 0, and F2 clears it, so
    /// stepping round to 0 with F2 means every number.
    /// </summary>
    private ReportPeriod? _chosen;

    /// <summary>
    /// Book clamps this with Math.Min, so an index past the end of the list shows the last
    /// checkbook.
    /// </summary>
    private int _bookIndex;

    public DateOnly Today { get; }

    public string ExportStatus { get; private set; } = string.Empty;

    public override string Title => "Check register";

    /// <summary>Every checkbook: each has its own numbers.</summary>
    public IReadOnlyList<CheckBook> Books => Services.Settings.Store.DealerAccounts.Books;

    /// <summary>The checkbook whose register is on show.</summary>
    public CheckBook Book => Books[Math.Min(_bookIndex, Books.Count - 1)];

    /// <summary>
    /// Which days are in it: none (every number, the choice on open), this month, last month, this
    /// year, last year, or the two days typed with F3.
    /// </summary>
    public ReportPeriod? Period
    {
        get
        {
            if (_periodIndex == 0)
            {
                return _chosen;
            }

            // Indexes 1 to 4 map onto Periods, so an index of 2 gives Last month. The list is
            // rebuilt from Today on each read.
            return Periods(Today)[_periodIndex - 1];
        }
    }

    public CheckRegisterViewModel(RegisterServices services, Guid? book = null)
        : base(services)
    {
        // Taken once, so every period stays tied to the day the screen opened, however long it
        // stays open.
        Today = BusinessDate.Today(services.Clock);
        // A checkbook handed in from Checkbooks, else the first one.
        _bookIndex = Math.Max(0, Books.ToList().FindIndex(b => b.Id == (book ?? Guid.Empty)));
        Refresh();
    }

    /// <summary>What F2 steps through (the button keeps the one on show).</summary>
    public static IReadOnlyList<ReportPeriod> Periods(DateOnly today)
    {
        // Last month ends the day before the first of this month, so its length follows the
        // calendar. Last year ends the day before the first of January.
        var month = new DateOnly(today.Year, today.Month, 1);
        var year = new DateOnly(today.Year, 1, 1);
        return new[]
        {
            new ReportPeriod(month, today, "This month"),
            new ReportPeriod(month.AddMonths(-1), month.AddDays(-1), "Last month"),
            new ReportPeriod(year, today, "This year"),
            new ReportPeriod(year.AddYears(-1), year.AddDays(-1), "Last year"),
        };
    }

    protected override IEnumerable<RailAction> ChoiceActions()
    {
        // Each command's can-execute check blocks it while printing. RefreshActions, at the end of
        // Refresh, has the buttons check again.
        yield return new RailAction("F2", "Dates", new RelayCommand(NextPeriod, () => !IsPrinting))
        {
            Help = "Steps through every number, this month, last month, this year and last year.",
        };
        yield return new RailAction("F3", "From - to", new AsyncRelayCommand(PickDatesAsync, () => !IsPrinting))
        {
            Help = "Asks for the first and the last day, and lists the numbers with a check dated, printed again or voided in them.",
        };
        // F4 is offered only when there is more than one checkbook, so NextBook's modulo never
        // divides by zero here.
        if (Books.Count > 1)
        {
            yield return new RailAction("F4", "Checkbook", new RelayCommand(NextBook, () => !IsPrinting))
            {
                Help = "Shows the next checkbook's register: each checkbook has its own numbers.",
            };
        }
        yield return new RailAction("F5", "Refresh", new RelayCommand(Refresh, () => !IsPrinting))
        {
            Help = "Reads the check register again (after the other register's checks arrive).",
        };
        yield return new RailAction("F8", "Export CSV", new RelayCommand(Export, () => !IsPrinting))
        {
            Help = "Saves what is on show as a CSV file for a spreadsheet or the books, in the Exports folder named on screen.",
        };
    }

    public void Refresh()
    {
        var register = Services.DealerBook.CheckRegister(Book.Id);
        var rows = CheckRegisterReport.Lines(register, Period);
        var issued = rows.Where(l => l.State == CheckState.Issued).ToList();
        // Collisions are taken from the whole register, not only from the rows inside Period.
        var collisions = register.Collisions();
        // The checkbook name goes into the report only when there is more than one checkbook to
        // tell apart.
        var report = CheckRegisterReport.For(
            register,
            Services.Settings.Store.StoreName,
            Services.Clock.Now,
            Services.Settings.Station.StationName,
            Period,
            Books.Count > 1 ? Book.Name : null);
        var figures = new List<ReportFigure>();
        if (Books.Count > 1)
        {
            figures.Add(new ReportFigure("Checkbook", Book.Name));
        }

        // Numbers takes the first and the last row's numbers as its range. With no rows it reads
        // "none". The checks total sums only the rows whose state is Issued.
        figures.AddRange(new[]
        {
            new ReportFigure("Dates", Period is { } p ? p.Label + ": " + p.Dates : "every number"),
            new ReportFigure("Numbers", rows.Count == 0 ? "none" : string.Create(CultureInfo.InvariantCulture, $"{rows[0].Number} to {rows[^1].Number}")),
            new ReportFigure("Checks", issued.Count.ToString(CultureInfo.InvariantCulture)),
            new ReportFigure("Checks, together", Money.Format(issued.Sum(l => l.Issue!.Amount)), true),
            new ReportFigure("Void", rows.Count(l => l.State == CheckState.Voided).ToString(CultureInfo.InvariantCulture)),
            new ReportFigure("Printed again, same number", rows.Sum(l => l.Reprints).ToString(CultureInfo.InvariantCulture)),
            new ReportFigure("Problems from the two registers", collisions.Count.ToString(CultureInfo.InvariantCulture), collisions.Count > 0),
        });
        // A message from Export stays in front of the status line until a command that changes the
        // view clears it.
        var status = ExportStatus.Length > 0 ? ExportStatus + " " : string.Empty;
        Show(
            report,
            figures,
            status + (collisions.Count > 0
                ? $"The check register has {collisions.Count} problem{(collisions.Count == 1 ? string.Empty : "s")} the two registers made while apart - listed at the end. Void the wrong check to put each right."
                : "Every check number used, lowest first: voids, reprints and gaps shown. F2 / F3 dates, F8 saves a CSV, F9 prints it."));
        RefreshActions();
    }

    private void NextPeriod()
    {
        _chosen = null;
        // Cycles through five states, 0 to 4. From index 4, (4 + 1) % 5 gives 0, which means every
        // number, because _chosen was just cleared.
        _periodIndex = (_periodIndex + 1) % (Periods(Today).Count + 1);
        ExportStatus = string.Empty;
        Refresh();
    }

    private void NextBook()
    {
        // Wraps from the last checkbook back to the first.
        _bookIndex = (_bookIndex + 1) % Books.Count;
        ExportStatus = string.Empty;
        Refresh();
    }

    /// <summary>F3: a window for the first and the last day, like the other reports.</summary>
    public async Task PickDatesAsync()
    {
        // Both prompts start with the range on show, or This month when every number is on show.
        var shown = Period ?? Periods(Today)[0];
        var first = new PromptViewModel(
            DatesTitle,
            label: "First day (for example 9/1 or 2026-09-01)",
            text: shown.From.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            validate: text => DailyCloseViewModel.CheckDay(text, Today));
        // If the user cancels or the text does not parse, the method returns and nothing changes.
        if (!await Services.Dialogs.ShowAsync(first)
            || DailyCloseViewModel.ParseDay(first.Text, Today) is not { } from)
        {
            return;
        }

        // A last day equal to the first is accepted, because only d < from is refused. CheckDay's
        // own error is reported before the order is checked.
        var last = new PromptViewModel(
            DatesTitle,
            label: "Last day, " + from.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " or after",
            text: shown.To.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            validate: text =>
                DailyCloseViewModel.CheckDay(text, Today) is { } e ? e
                : DailyCloseViewModel.ParseDay(text, Today) is { } d && d < from ? "The last day comes before the first."
                : null);
        if (!await Services.Dialogs.ShowAsync(last)
            || DailyCloseViewModel.ParseDay(last.Text, Today) is not { } to)
        {
            return;
        }

        // Index 0 together with a set _chosen makes Period return the typed range.
        _periodIndex = 0;
        _chosen = new ReportPeriod(from, to, "Dates chosen");
        ExportStatus = string.Empty;
        Refresh();
    }

    private void Export()
    {
        var register = Services.DealerBook.CheckRegister(Book.Id);
        // The ISO dates, or "all", go into the file name, so exports of different ranges get
        // different names.
        var range = Period is { } p
            ? string.Create(CultureInfo.InvariantCulture, $"{p.From:yyyy-MM-dd} to {p.To:yyyy-MM-dd}")
            : "all";
        try
        {
            var path = Services.Exports.Save(
                $"Check register - {Book.Name} - {range}.csv",
                CheckRegisterReport.Csv(register, Book.Name, Period));
            ExportStatus = $"Saved {Path.GetFileName(path)} in {Path.GetDirectoryName(path)}.";
            Services.Log.Write("Vendor accounts", "check register exported: " + Path.GetFileName(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ExportStatus = "The CSV was not saved: " + e.Message;
        }

        // Runs after both success and failure, so the new ExportStatus appears in the status line.
        Refresh();
    }
}

/// <summary>One row in the check register, in its two states: printed or still to print.</summary>
/// <param name="Due">What trace the register holds against a check number.</param>
/// <param name="Planned">The number the arithmetic from the highest number used gave, if the register holds none.</param>
public sealed record CheckRowViewModel(CheckDue Due, long? Planned)
{
    /// <summary>The check number; in parentheses where the register holds no trace, the planned one.</summary>
    public string NumberText => Due.Number is { } n
        ? n.ToString(CultureInfo.InvariantCulture)
        : Planned is { } p ? "(" + p.ToString(CultureInfo.InvariantCulture) + ")" : "-";

    public string DealerCode => Due.Row.DealerCode;

    /// <summary>
    /// A part number is added only from part 2 up, so a single-part payee shows just the dealer
    /// name.
    /// </summary>
    public string Payee => Due.Row.DealerName + (Due.Row.Part > 1 ? " (part " + Due.Row.Part.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty);

    public string AmountText => Money.Format(Due.Amount);

    /// <summary>The checkbook on show: a check printed against another one is said.</summary>
    public Guid ShownBook { get; init; }

    /// <summary>
    /// A check with no checkbook recorded reads "printed". If ShownBook is never set it stays
    /// Guid.Empty, so any printed check with a checkbook recorded reads "printed, other checkbook".
    /// </summary>
    public string Status => Due.Printed
        ? Due.Book is { } book && book != ShownBook ? "printed, other checkbook" : "printed"
        : "to print";

    /// <summary>What the screen says, in full: the number, the payee, the amount and the state.</summary>
    public string AccessibleName => $"Check {NumberText}, {DealerCode} {Payee}, {AmountText}, {Status}";
}
