using System.Globalization;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.Activity;

/// The activity page as a printable report ("the same rows on
/// the page and on paper"). Plain text because one report
/// renders three ways - on-screen preview, fixed-pitch, and
/// WYSIWYG - and columns only stay columns at one pitch.
public static class ActivityReport
{
    public const int Width = 92;
    /// <summary>
    /// 25 + 18 + 4 + 3 separating spaces leave 42 characters of the 92 for What.
    /// </summary>
    private const int WhenWidth = 25;
    private const int WhoWidth = 18;
    private const int RegisterWidth = 4;

    /// "Thu 30 Jul 2026  9:04 am" - local time.
    public static string When(DateTimeOffset at) =>
        at.ToLocalTime().ToString("ddd d MMM yyyy  h:mm tt", CultureInfo.InvariantCulture);

    public static ReportDocument Render(
        IReadOnlyList<ActivityItem> items,
        string storeName,
        DateTimeOffset printedAt,
        string stationName,
        string showing,
        bool more)
    {
        ArgumentNullException.ThrowIfNull(items);

        List<string> lines =
        [
            storeName,
            "Activity",
            ActivityText.Clean(showing),
            $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {stationName}",
            "Security events are this register's only: each register keeps its own security log.",
            string.Empty,
        ];

        // Index of the column heading row, which ReportDocument repeats as the table header.
        var header = lines.Count;
        lines.Add(Row("When", "Who", "Reg", "What"));
        lines.Add(new string('-', Width));

        foreach (var item in items)
        {
            var what = Wrap(ActivityText.Clean(item.What), Width - WhenWidth - WhoWidth - RegisterWidth - 3);
            lines.Add(Row(When(item.At),
                ActivityText.Clean(item.Who),
                item.Register?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                what[0]));
            // Continuation lines leave When, Who and Reg blank, so one item's wrapped text stays
            // under its own row.
            lines.AddRange(what.Skip(1).Select(w => Row(string.Empty, string.Empty, string.Empty, w)));
        }

        lines.Add(new string('-', Width));
        lines.Add(items.Count == 0
            ? "Nothing matches."
            : $"{items.Count} line{(items.Count == 1 ? string.Empty : "s")}, newest first." +
                (more ? " Older lines were not read yet: Alt+O on the screen reads them, then print again." : string.Empty));

        return new ReportDocument("Activity", lines)
        {
            TableHeaderLine = header,
        };
    }

    /// One physical row. `what` is already wrapped, so one line.
    private static string Row(string when, string who, string register, string what) =>
        Fit(when, WhenWidth) + " " + Fit(who, WhoWidth) + " " + Fit(register, RegisterWidth) + " " + what;

    /// Cut with a mark rather than blindly: a person's name is
    /// more legible cut than wrapped into the What column.
    private static string Fit(string text, int width) =>
        text.Length <= width ? text.PadRight(width) : text[..(width - 1)] + '~';

    /// <summary>
    /// Splits on single spaces only; text with no words still gives one empty line, so what[0]
    /// always exists.
    /// </summary>
    private static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        var line = string.Empty;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than the column cannot wrap any further.
            var piece = word.Length <= width ? word : word[..width];
            if (line.Length > 0 && line.Length + 1 + piece.Length > width)
            {
                lines.Add(line);
                line = piece;
            }
            else
            {
                line = line.Length == 0 ? piece : line + " " + piece;
            }
        }

        lines.Add(line);
        return lines;
    }
}
