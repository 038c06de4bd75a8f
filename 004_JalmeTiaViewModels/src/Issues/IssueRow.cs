using System.Linq;

using JalmeTia.Core.Issues;

namespace JalmeTia.ViewModels.Issues;

/// <summary>
/// What a cashier sees in the issue tray - plain English, never a raw status.
/// </summary>
public sealed record IssueRow(string? ItemId, IssueKind Kind, string Title, string Description,
    string StatusText, bool IsOpen, DateTimeOffset When, string Register, string? Reply = null, string? StatusNote = null, int MeTooCount = 0)
{
    /// <summary>
    /// Also used as the match key for IsWaiting, so changing this text changes which rows count as
    /// waiting.
    /// </summary>
    public const string WaitingToSend = "Saved - Vandel gets it automatically";

    public string KindText => Kind == IssueKind.Problem ? "Problem" : "Idea";

    public string WhenText => When.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty at zero so the accessible name drops it.
    /// </summary>
    public string MeTooText => MeTooCount == 0 ? string.Empty : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"+{MeTooCount} me too");

    public bool HasReply => !string.IsNullOrWhiteSpace(Reply);

    public bool IsWaiting => StatusText == WaitingToSend;

    /// <summary>
    /// A whole sentence per row for a screen reader; parts that are empty are left out.
    /// </summary>
    public string AccessibleName => string.Join(", ", new[] { KindText, StatusText, Title, "from " + Register, WhenText, MeTooText, HasReply ? "Vandel replied" : string.Empty }.Where(p => p.Length > 0));

    /// <summary>Plain words for a status.</summary>
    public static string Describe(IssueStatus status, string? fixedIn = null) => status switch
    {
        IssueStatus.Open => "Open",
        IssueStatus.Acknowledged => "Acknowledged",
        IssueStatus.Resolved => string.IsNullOrEmpty(fixedIn) ? "Resolved" : "Resolved in " + fixedIn,
        IssueStatus.WontFix => "Won't fix",
        _ => status.ToString(),
    };
}
