using JalmeTia.Core.Issues;

namespace JalmeTia.ViewModels.Issues;

/// <summary>One "is your issue already here?" candidate as labelled on the compose screen.</summary>
public sealed record SimilarIssueRow(int Number, IssueItem Item)
{
    /// <summary>"Alt-3" - the key that answers this candidate.</summary>
    public string KeyLabel => $"Alt-{Number}";

    /// <summary>
    /// Uses the same wording as the issues list, so a candidate reads the same on both screens.
    /// </summary>
    public string StatusText => IssueRow.Describe(Item.Status, Item.FixedIn);

    /// <summary>
    /// Every kind other than Idea is shown as a problem.
    /// </summary>
    public string KindText => Item.Kind == IssueKind.Idea ? "Idea" : "Problem";

    /// <summary>What is spoken about this candidate, including which key answers it.</summary>
    public string AccessibleName => $"{KeyLabel}: me too on {KindText.ToLowerInvariant()} \"{Item.Title}\", " +
                                    $"{StatusText}, from {Item.Register}";
}
