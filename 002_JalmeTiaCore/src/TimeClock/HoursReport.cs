/*
 * Builds the payroll hours report from a ClockBook in two forms: a printable ReportDocument made
 * of fixed-width text lines, and a CSV string. For writes a header, then everyone clocked in at
 * printing time, then the shifts from book.Between, and closing counts. Each person gets one line
 * per shift, with its notes wrapped underneath, followed by a total line. Csv walks the same
 * entries into one row per shift and one total row per person. The private helpers pad, cut and
 * wrap text so the columns stay within Width.
 */
using System.Globalization;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.TimeClock;

/// <summary>
/// The hours worked in a period, for payroll: one block per person, every shift on its own
/// line, where it was rung in and where it was rung out, how long was worked, and who fixed it.
///
/// Everyone who clocked with the time clock is here. There is no rate of pay to work out -
/// how the hours become pay is left to the shop.
/// </summary>
public static class HoursReport
{
    /// <summary>The characters across the page: four columns and the notes under a shift.</summary>
    public const int Width = 92;

    /// <summary>How the report counts a punch, printed at the top so that nobody has to ask.</summary>
    public const string CountingRule =
        "Each punch counts to the minute, seconds dropped. Hours: total minutes / 60, to 2 places.";

    /// <summary>
    /// The report for a period. <paramref name="stationName"/> is where it was printed - it goes
    /// on paper someone files away.
    /// </summary>
    public static ReportDocument For(
        ClockBook book,
        DateOnly from,
        DateOnly to,
        string periodText,
        string storeName,
        DateTimeOffset printedAt,
        string stationName)
    {
        // A null book throws before anything is built. The string arguments are not checked.
        ArgumentNullException.ThrowIfNull(book);

        var lines = new List<string>
        {
            storeName,
            $"Hours worked - {periodText}",
            $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {stationName}",
            CountingRule,
            "A shift counts on the day it started. One with no clock out, or no clock in, counts nothing",
            "until an admin puts it right.",
            string.Empty,
        };

        // book.ClockedIn takes no dates, so this block shows who is in at printing time, whatever
        // period is asked for.
        var clockedIn = book.ClockedIn;
        lines.Add(clockedIn.Count == 0 ? "Clocked in now: nobody." : "Clocked in now:");
        foreach (var (person, open) in clockedIn)
        {
            lines.Add(
                $"  {person.Name} - since {ClockMinutes.Day(open.In.At)} {ClockMinutes.Time(open.In.At)} ({open.In.Current.RegisterName})");
        }

        lines.Add(string.Empty);
        // This is read before the heading line is added, so it is that line's zero-based index,
        // later passed as TableHeaderLine.
        var tableHeader = lines.Count;
        // The columns are 12+24+24+8 characters wide. Shift rows start with two spaces and a
        // 10-character day, which brings In back to column 12, so the rows line up under these
        // headings.
        lines.Add(Left("Day", 12) + Left("In", 24) + Left("Out", 24) + Right("Hours", 8) + "  ");
        lines.Add(new string('-', Width));

        var entries = book.Between(from, to);

        var grand = 0L;
        var openShifts = 0;
        var notRungIn = 0;
        var adminTouched = 0;
        foreach (var (person, shifts) in entries)
        {
            lines.Add($"{person.Name} ({person.KindText}){(person.Active ? string.Empty : " - taken off the clock")}");

            foreach (var s in shifts)
            {
                var day = s.Day.ToString("ddd d MMM", CultureInfo.InvariantCulture);
                var rangIn = s.In is null ? "! no clock in" : Punch(s.In);
                // With no clock out, an open shift is flagged and any other shift is left blank.
                // An out punch on a later day than s.Day, such as an overnight shift, gets its own
                // date appended.
                var rangOut = s.Out is null
                    ? s.IsOpen ? "! no clock out yet" : string.Empty
                    : Punch(s.Out) + (ClockMinutes.DayOf(s.Out.At) != s.Day ? " " + ClockMinutes.Day(s.Out.At) : string.Empty);

                lines.Add(
                    "  "
                    + Left(day, 10)
                    + Left(rangIn, 24)
                    + Left(rangOut, 24)
                    + Right(s.In is not null && s.Out is not null ? ClockMinutes.Text(s.Minutes) : "-", 8));

                foreach (var note in s.Notes)
                {
                    lines.AddRange(Wrap("    ! ", note));
                }

                // OfType<string> drops the nulls, so only punches that carry an admin note print a
                // "*" line.
                foreach (var note in new[] { s.In?.AdminNote(), s.Out?.AdminNote() }.OfType<string>())
                {
                    lines.AddRange(Wrap("    * ", note));
                }

                if (s.IsOpen) openShifts++;
                if (s.In is null) notRungIn++;
                // Each punch is counted separately, so a shift with both ends corrected adds 2.
                if (s.In?.ByAdmin == true) adminTouched++;
                if (s.Out?.ByAdmin == true) adminTouched++;
            }

            var mins = shifts.Sum(s => s.Minutes);
            grand += mins;
            // 2+58 characters puts the total's minutes in the same 8-character column as the shift
            // Hours. Decimal hours follow after the column.
            lines.Add("  " + Left("Total " + person.Name, 58) + Right(ClockMinutes.Text(mins), 8)
                      + string.Create(CultureInfo.InvariantCulture, $"  {ClockMinutes.Hours(mins):0.00} h"));
            lines.Add(string.Empty);
        }

        // This appears only when Between returned no people. The header and the clocked-in block
        // are still printed above it.
        if (entries.Count == 0)
        {
            lines.Add("  Nobody clocked in on these days.");
        }

        lines.Add(new string('-', Width));
        // The invariant culture keeps the decimal point a dot in the hours, whatever the machine's
        // culture.
        lines.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"Everyone: {ClockMinutes.Text(grand)} ({ClockMinutes.Hours(grand):0.00} hours). "
            + $"Open shifts: {openShifts}. Clock outs with no clock in: {notRungIn}."));
        lines.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"Punches added or corrected by an admin: {adminTouched} (marked *, with who and why)."));
        lines.Add("! needs a look: an admin adds or corrects a punch in Settings > Time clock (Alt-P).");

        return new ReportDocument($"Hours worked - {periodText}", lines)
        {
            TableHeaderLine = tableHeader,
        };
    }

    /// <summary>
    /// The same report for a spreadsheet: one row per shift, then the person's total.
    /// </summary>
    public static string Csv(ClockBook book, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(book);

        var rows = new List<string>();
        // Between is called again here. The CSV has no clocked-in block and no closing counts.
        foreach (var (person, shifts) in book.Between(from, to))
        {
            foreach (var s in shifts)
            {
                rows.Add(Reporting.Csv.Row([
                    Reporting.Csv.Text("Shift"),
                    Reporting.Csv.Text(person.Name),
                    Reporting.Csv.Text(person.KindText),
                    Reporting.Csv.Day(s.Day),
                    Reporting.Csv.Text(s.In is null ? null : Stamp(s.In.At)),
                    Reporting.Csv.Text(s.In?.Current.RegisterName),
                    Reporting.Csv.Text(s.Out is null ? null : Stamp(s.Out.At)),
                    Reporting.Csv.Text(s.Out?.Current.RegisterName),
                    Reporting.Csv.Number(s.Minutes),
                    Reporting.Csv.Amount(ClockMinutes.Hours(s.Minutes)),
                    Reporting.Csv.Text(s.IsOpen
                        ? "no clock out"
                        : s.In is null ? "no clock in" : string.Join(" ", s.Notes)),
                    Reporting.Csv.Text(string.Join(" ", new[] { s.In?.AdminNote(), s.Out?.AdminNote() }.OfType<string>())),
                ]));
            }

            var mins = shifts.Sum(s => s.Minutes);
            rows.Add(Reporting.Csv.Row([
                Reporting.Csv.Text("Total"),
                Reporting.Csv.Text(person.Name),
                Reporting.Csv.Text(person.KindText),
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                Reporting.Csv.Number(mins),
                Reporting.Csv.Amount(ClockMinutes.Hours(mins)),
                string.Empty, string.Empty,
            ]));
        }

        return Reporting.Csv.File(
            ["Row", "Person", "Kind", "Day", "In", "In register", "Out", "Out register", "Minutes", "Hours", "Needs a look", "Admin's note"],
            rows);
    }

    private static string Stamp(DateTimeOffset at)
        => at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static string Punch(EffectivePunch p)
        => ClockMinutes.Time(p.At) + " " + Short(p.Current.RegisterName) + (p.ByAdmin ? " *" : string.Empty);

    /// <summary>
    /// A name of up to 12 characters is kept whole. A longer one is cut to 10 characters plus "..",
    /// so a 15-character name also prints as 12.
    /// </summary>
    private static string Short(string name)
        => name.Length <= 12 ? name : name[..10] + "..";

    /// <summary>
    /// The first word always goes on the lead line, even if it is longer than Width. Continuation
    /// lines are indented with spaces to the lead's length, and empty text yields just the lead.
    /// </summary>
    private static IEnumerable<string> Wrap(string lead, string text)
    {
        var current = lead;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current.Length > lead.Length && current.Length + 1 + word.Length > Width)
            {
                yield return current;
                current = new string(' ', lead.Length) + word;
            }
            else
            {
                current = current.Length == lead.Length ? current + word : current + " " + word;
            }
        }

        yield return current;
    }

    /// <summary>
    /// The result is always exactly width characters. A 24-character text in a 24-wide column keeps
    /// 23 characters plus a space, so neighbouring columns never run together.
    /// </summary>
    private static string Left(string text, int width)
        => text.Length < width ? text.PadRight(width) : text[..(width - 1)] + " ";

    /// <summary>
    /// Text as long as the width or longer is returned uncut, so an overlong value makes the line
    /// wider.
    /// </summary>
    private static string Right(string text, int width)
        => text.Length < width ? text.PadLeft(width) : text;
}
