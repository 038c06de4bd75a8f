using System.Globalization;
using JalmeTia.Core.Reporting;
namespace JalmeTia.Core.Checks;
/// <summary>
///     Расчётный журнал: every number of the book in order, each written check with its date, vendor,
///     who it is for and how much, each void and why, and the numbers never used between two sheets.
/// </summary>
public static class CheckRegisterReport
{
    /// <summary>
    ///     The width of the report's lines, in characters.
    /// </summary>
    public const int Width = 92;
    /// <summary>
    ///     The lines the report is worth: every number, in order, voids included. With a period, a line
    ///     is kept when any of its entries falls in it - a void by the day it was made, any other entry
    ///     by its check date, or by the day it was made when it has none.
    /// </summary>
    public static IReadOnlyList<CheckRegisterLine> Lines(CheckRegister register,
        Reporting.ReportPeriod? period = null)
    {
        ArgumentNullException.ThrowIfNull(register);
        var all = register.Lines();
        // With no period the register's own list is returned as it is, with nothing copied.
        if (period is null) return all;
        var shown = new List<CheckRegisterLine>();
        shown.AddRange(all.Where(l =>
            l.History.Any(e => period.Covers(e.Action == CheckAction.Voided
                ? e.By.Day
                : e.CheckDate ?? e.By.Day))));
        return shown;
    }
    /// <param name="register">The books as they are now.</param>
    /// <param name="storeName">The store's name, as on every paper of the store.</param>
    /// <param name="printedAt">When the report is taken.</param>
    /// <param name="stationName">This station's name - which report this page is is worth knowing.</param>
    /// <param name="period">
    ///     Only the numbers with an entry in these days; <c>null</c> for the whole book.
    /// </param>
    /// <param name="bookName">
    ///     Which book this is, when there are two and a copy of each is wanted. <c>null</c> with a single
    ///     book - there is nothing to choose between then.
    /// </param>
    /// <returns>
    ///     The written checks, in number - a sheet that was printed again with the number it had is one
    ///     check with a line saying how many times; a void is a number never used again, and every such
    ///     number is said; a number missing between two sheets was used for nothing and is a fact to
    ///     account for.
    /// </returns>
    public static ReportDocument For(CheckRegister register, string storeName, DateTimeOffset printedAt,
        string stationName, Reporting.ReportPeriod? period = null, string? bookName = null)
    {
        ArgumentNullException.ThrowIfNull(register);
        var lines = Lines(register, period);
        var numbers = lines.Select(l => l.Number).ToList();
        var body = new List<string> { storeName };
        // numbers comes from the lines in order, so the first and last entries are the lowest and
        // highest numbers shown.
        body.Add(numbers.Count > 0
            ? $"Check register - checks {numbers[0]} to {numbers[^1]}"
            : "Check register - no checks" + (period is null ? " yet" : " in these days"));
        body.Add(string.Create(CultureInfo.InvariantCulture,
            $"Printed {printedAt.LocalDateTime:dd MMM yyyy h:mm tt} on {stationName}"));
        if (bookName is not null) body.Add($"Checkbook: {bookName}");
        if (period is not null)
            body.Add($"Dates: {period.Dates} - the numbers with a check dated, printed again or voided in them");
        body.Add(string.Empty);
        // Record the index of the column heading so the document can find the table's header line.
        var columnsAt = body.Count;
        body.Add(Left("Number", 8) + Left("Date", 13) + Left("Vendor", 8) + Left("Payee", 22) +
                 Right("Amount", 12) + "  What");
        body.Add(new string('-', Width));
        // A month's sheets might have run only part way: every number gap is a sheet to account for.
        // Keyed by the number BEFORE the gap, so it is in its place in the list.
        var gaps = register.Gaps().Where(g => numbers.Count > 0 && g.From > numbers[0] && g.To < numbers[^1])
            .ToDictionary(g => g.From - 1, g => g);
        foreach (var line in lines)
        {
            var issue = line.Issue;
            // "Paying" is only worked out when the entry names a month. Otherwise the note column
            // starts with the entry's own note.
            var paying = issue?.Month is null ? string.Empty : CheckRegister.Paying(issue);
            if (line.State == CheckState.Voided)
            {
                var isso = line.Void;
                body.AddRange(Row(
                    Left(line.Number.ToString(CultureInfo.InvariantCulture), 8) +
                    Left(Day(isso.By.Day), 13) +
                    Left(isso.DealerCode ?? string.Empty, 8) +
                    Left(isso.Payee ?? "(blank sheet)", 22) +
                    Right(isso.Amount == decimal.Zero ? "-" : Money.Format(isso.Amount), 12),
                    "VOID: " + (isso.Note ?? string.Empty)));
            }
            else if (issue is not null)
            {
                body.AddRange(Row(
                    Left(line.Number.ToString(CultureInfo.InvariantCulture), 8) +
                    Left(Day(issue.CheckDate ?? issue.By.Day), 13) +
                    Left(issue.DealerCode ?? string.Empty, 8) +
                    Left(issue.Payee ?? string.Empty, 22) +
                    Right(Money.Format(issue.Amount), 12),
                    paying + (issue.Note is { Length: > 0 } n ? " - " + n : string.Empty)));
            }
            // Written again with the same number: an audit should know how many times one sheet was printed.
            if (line is { Reprints: > 0 })
                body.Add(new string(' ', 8) +
                         string.Create(CultureInfo.InvariantCulture,
                             $"printed again with the same number {line.Reprints} time{(line.Reprints == 1 ? string.Empty : "s")}"));
            if (gaps.TryGetValue(line.Number, out var gap))
                body.Add(gap.From == gap.To
                    ? $"        -- {gap.From} not used --"
                    : $"        -- {gap.From} to {gap.To} not used ({gap.To - gap.From + 1} numbers) --");
        }

        if (lines.Count == 0) body.Add("  No checks have been printed.");
        body.Add(new string('-', Width));
        var issued = lines.Where(l => l.State == CheckState.Issued).ToList();
        var voided = lines.Count(l => l.State == CheckState.Voided);
        // Only the gaps inside the shown range are counted, so this total always matches the gap
        // lines printed above.
        var notUsed = gaps.Values.Sum(g => g.To - g.From + 1);
        body.Add(string.Create(CultureInfo.InvariantCulture,
            $"Checks: {issued.Count}, together {Money.Format(issued.Sum(l => l.Issue!.Amount))}. Void: {voided}. " +
            $"Numbers not used between: {notUsed}."));
        body.Add("A void number is never used again. A gap: nothing recorded for it - account for that sheet.");
        var collisions = register.Collisions();
        if (collisions.Count > 0)
        {
            body.Add(string.Empty);
            body.Add("PROBLEMS made by the two registers while apart - put right by voiding the wrong check:");
            foreach (var c in collisions)
            foreach (var sentence in Wrap("* " + c.Message, Width))
                body.Add(sentence);
        }

        return new ReportDocument(numbers.Count > 0
            ? $"Check register - {numbers[0]} to {numbers[^1]}"
            : "Check register", body) { TableHeaderLine = columnsAt };
    }
    /// <summary>
    ///     The same register, for a spreadsheet: a single line can be sorted and filtered by
    ///     number, vendor or who the money was for - the paper has the same lines in one order only.
    ///     An issued check carries its date, vendor, payee and the bill it paid; a void its date,
    ///     the check it covered and the reason; and a printed-again one the number of times.
    /// </summary>
    public static string Csv(CheckRegister register, string bookName, Reporting.ReportPeriod? period = null)
    {
        ArgumentNullException.ThrowIfNull(register);
        var rows = new List<string>();
        foreach (var line in Lines(register, period))
        {
            var issue = line.Issue;
            var isso = line.Void;
            // A void row takes its date, vendor, payee and amount from the void entry when there
            // is no issue. When an issue exists, it fills those columns even for a voided number.
            var shown = issue ?? isso;
            rows.Add(Reporting.Csv.Row(
                Reporting.Csv.Text(bookName),
                Reporting.Csv.Number(line.Number),
                Reporting.Csv.Text(line.State == CheckState.Voided ? "Void"
                    : line.State == CheckState.Issued ? "Issued" : null),
                Reporting.Csv.Day(shown?.CheckDate ?? shown?.By.Day),
                Reporting.Csv.Text(shown?.DealerCode),
                Reporting.Csv.Text(shown?.Payee ?? (isso is not null ? "(blank sheet)" : null)),
                Reporting.Csv.Amount(shown?.Amount ?? decimal.Zero),
                Reporting.Csv.Text(shown?.Month is null ? null : CheckRegister.Paying(shown)),
                Reporting.Csv.Text(shown?.Memo),
                Reporting.Csv.Day(isso?.By.Day),
                Reporting.Csv.Text(isso?.Note),
                Reporting.Csv.Number(line.Reprints),
                Reporting.Csv.Text(issue?.Note)));
        }

        return Reporting.Csv.File(
            ["Checkbook", "Number", "Status", "Check date", "Vendor", "Payee", "Amount", "Paying", "Memo", "Voided on",
                "Why void", "Printed again", "Note"], rows);
    }
    // A row and its note share one line when they fit; otherwise the note is wrapped onto lines of
    // its own, indented below the row.
    private static IEnumerable<string> Row(string row, string what)
    {
        // Two spaces sit between the row and the note. With no note the row stands alone and never
        // gets a trailing gap.
        if (what.Length == 0 || row.Length + 2 + what.Length <= Width) return [what.Length == 0 ? row : row + "  " + what];
        return
        [
            row,
            ..from line in Wrap(what, Width - 10) select new string(' ', 10) + line.TrimStart()
        ];
    }
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = string.Empty;
        foreach (var word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line;
                // Follow-on lines start two spaces in so they read as part of the line above. A
                // single word longer than the width is never split and is passed through whole.
                line = "  " + word;
            }
            else
            {
                line = line.Length == 0 ? word : line + " " + word;
            }
        }

        if (line.Length > 0) yield return line;
    }
    private static string Day(DateOnly day) =>
        day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    // A name that does not fit is cut WITH a mark where it is - a mark that something was there,
    // not a blank that there never was anything longer.
    private static string Left(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 2)] + "~" : text).PadRight(width);
    private static string Right(string text, int width) => text.PadLeft(width);
}
