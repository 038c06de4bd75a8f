using System;

namespace JalmeTia.ViewModels.Updates;

/// <summary>
/// One change note: the words a version brings under the <c>What it brings</c> heading, with the
/// lead-in it was written under, if any.
/// </summary>
public sealed record UpdateNote(string Lead, string Text)
{
    /// <summary>
    /// Bounds on the index of ": ". An index of 0 or 1 gives no lead; a lead longer than 30
    /// characters is treated as part of a sentence.
    /// </summary>
    private const int MinimumLeadLength = 2;
    private const int MaximumLeadLength = 30;
    private const string SeparatorText = ": ";

    public bool HasLead => Lead.Length > 0;

    /// <summary>The lead-in as it reads over a note ("Fix:"), or empty when the note has none.</summary>
    public string LeadShown => HasLead ? Lead + ":" : string.Empty;

    /// <summary>Parses a note line. A lead-in is cut only when the separator comes early in the
    /// line; otherwise the whole line is the text.</summary>
    public static UpdateNote Parse(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Only the first ": " counts, so later colons stay in the text: "Fix: a: b" gives lead
        // "Fix" and text "a: b".
        var colon = line.IndexOf(SeparatorText, StringComparison.Ordinal);
        if (colon < MinimumLeadLength || colon > MaximumLeadLength)
        {
            return new UpdateNote(string.Empty, line);
        }

        return new UpdateNote(line[..colon], line[(colon + SeparatorText.Length)..]);
    }
}
