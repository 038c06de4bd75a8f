using JalmeTia.Core.Issues;
using JalmeTia.Data.Issues;

namespace JalmeTia.ViewModels.Issues;

/// <summary>
/// Merges the company's published items with our local queue into the list the screen shows.
/// </summary>
public static class IssueRows
{
    /// <param name="items">The company's list, as last published.</param>
    /// <param name="waiting">Reports saved on this register and not yet sent.</param>
    /// <param name="sent">
    /// Reports already delivered but possibly not yet on the published list. Optional.
    /// </param>
    public static IReadOnlyList<IssueRow> Build(IReadOnlyList<IssueItem> items, IReadOnlyList<QueuedIssue> waiting,
        IReadOnlyList<QueuedIssue>? sent = null)
    {
        // Both lists are required; only the sent list may be null, and then counts as empty.
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(waiting);

        // A published row notes when this register has a "me too" for it still waiting to be sent.
        var waitingMeToos = waiting
            .Where(q => q.Report.MeTooOf is not null)
            .GroupBy(q => q.Report.MeTooOf!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // Ids compare ordinally, the same way the "me too" grouping keys do, so a match is exact
        // and case-sensitive.
        var known = items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);

        var rows = items.Select(i => new IssueRow(
                i.Id, i.Kind, i.Title, i.Description, IssueRow.Describe(i.Status, i.FixedIn), i.IsOpen, i.ReportedAt,
                i.Register, i.Reply, Note(i.StatusNote, waitingMeToos.GetValueOrDefault(i.Id)), i.MeTooCount))
            .ToList();

        // Only reports the published list doesn't carry yet: waiting ones (a "me too" only when
        // its item isn't listed), and sent new reports whose item hasn't been published.
        rows.AddRange(waiting
            .Where(q => q.Report.MeTooOf is null || !known.Contains(q.Report.MeTooOf))
            .Select(q => Row(q, IssueRow.WaitingToSend)));
        // A sent row takes the id it got on delivery, so it is found again by id after a rebuild
        // and drops out once the published list carries that id.
        rows.AddRange((sent ?? Array.Empty<QueuedIssue>())
            .Where(q => q.Report.MeTooOf is null && q.RemoteId is { } r && !known.Contains(r))
            .Select(q => Row(q, "Sent") with { ItemId = q.RemoteId }));

        // Open items first, newest first within each group.
        return [.. rows.OrderByDescending(r => r.IsOpen).ThenByDescending(r => r.When)];
    }

    /// <summary>
    /// Local rows have no published id and always count as open, so they sort with the open items.
    /// </summary>
    private static IssueRow Row(QueuedIssue q, string status) =>
        new(null, q.Report.Kind, q.Report.Title, q.Report.Description, status, IsOpen: true,
            q.Report.CreatedAt, q.Report.Diagnostics.StationName);

    /// <summary>
    /// With no waiting "me too" the published note stands as is; otherwise the saved notice is
    /// appended, and a null or empty note adds no stray leading space.
    /// </summary>
    private static string? Note(string? note, int waitingMeToos) => waitingMeToos == 0
        ? note
        : string.Join(" ", new[] { note, "Your \"me too\" is saved - GALBERIX gets it automatically." }
            .Where(n => !string.IsNullOrEmpty(n)));
}
