namespace JalmeTia.Core.Issues;

/// Everything the till already knows about the machine and the till it was running, as
/// it was when the problem was written down... not asked for afterwards.
public sealed record IssueDiagnostics(
    int Station,
    string StationName,
    string WindowsUser,
    string AppVersion,
    string Build,
    string Screen,
    string OpenInvoice,
    bool? Online,
    DeviceSnapshot ReceiptPrinter,
    string LastReceiptPrint,
    DeviceSnapshot CashDrawer,
    DeviceSnapshot CardTerminal,
    IReadOnlyList<string> LogTail);

/// A problem or idea as it was reported, with any pictures taken of it.
public sealed record IssueReport(
    Guid Id,
    IssueKind Kind,
    IssueSeverity Severity,
    string Text,
    DateTimeOffset CreatedAt,
    string? MeTooOf,
    IssueDiagnostics? Diagnostics,
    IReadOnlyList<IssuePicture>? Pictures = null)
{
    /// How many pictures came with the report, none when there is no list
    public int PictureCount => Pictures?.Count ?? 0;

    /// The first line the person typed, used as a one-line summary everywhere one line
    /// has room
    public string Title => IssueText.Title(Text, Kind);

    /// Everything after the first line
    public string Description => IssueText.Description(Text);
}

/// A reported problem or idea as it shows in the issues list, with its status and any
/// reply to it.
public sealed record IssueItem(
    string Id,
    IssueKind Kind,
    string Title,
    string Description,
    IssueStatus Status,
    DateTimeOffset ReportedAt,
    string Register,
    string? Reply = null,
    string? StatusNote = null,
    string? FixedIn = null,
    int MeTooCount = 0)
{
    /// An item still open or confirmed rather than dealt with
    public bool IsOpen => Status is IssueStatus.Open or IssueStatus.Acknowledged;
}

/// First line is whatever someone wanted to say, rest is explanation. Blank lines
/// stripped top and bottom.
public static class IssueText
{
    /// Longest first line used as a title before it is cut
    public const int MaxTitleLength = 100;

    public static string Title(string text, IssueKind kind = IssueKind.Problem)
    {
        var title = Lines(text).FirstOrDefault();
        // Text that is null, empty or only whitespace gives no lines at all.
        if (title is null)
        {
            return kind == IssueKind.Idea ? "Idea (nothing typed)" : "Problem (nothing typed)";
        }

        if (title.Length <= MaxTitleLength)
        {
            return title;
        }

        // Cut where there's a space, or it reads as a word that's got lost
        var cut = title[..MaxTitleLength];
        var lastSpace = cut.LastIndexOf(' ');
        // Only a space past the halfway mark is used, so one long word near the start can't shrink
        // the title below 50 characters; for 120 characters with the last space at 30, the cut
        // stays at 100.
        return (lastSpace > MaxTitleLength / 2 ? cut[..lastSpace] : cut).TrimEnd() + "...";
    }

    public static string Description(string text)
    {
        var lines = Lines(text);

        // A first line too long for Title is kept here in full
        var rest = lines.Count > 0 && lines[0].Length > MaxTitleLength
            ? lines
            : lines.Skip(1);

        return string.Join('\n', rest);
    }

    private static List<string> Lines(string text)
    {
        // Each line is trimmed, so indentation and stray spaces never reach a title, and blank
        // lines at the top are dropped here; lines typed as "\r\n" are split the same as "\n".
        var lines = (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(l => l.Trim())
            .SkipWhile(l => l.Length == 0)
            .ToList();

        // Trailing blank lines are removed from the end, while blank lines inside the text stay,
        // so a description keeps its paragraphs.
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }
}
