using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeTia.Core.Reporting;

/// <summary>A printable report: title plus preformatted lines.</summary>
public sealed record ReportDocument(string Title, IReadOnlyList<string> Lines)
{
    static readonly IReadOnlySet<int> NoLines = new HashSet<int>();

    /// <summary>Where a paged report's repeated column heading is: the header
    /// line plus the line after it.</summary>
    public int? TableHeaderLine { get; init; }

    /// <summary>Index of each line printed bold. Empty by default.</summary>
    public IReadOnlySet<int> BoldLines { get; init; } = NoLines;

    /// <summary><see cref="BoldLines"/> shifted after <paramref name="count"/>
    /// lines are inserted at <paramref name="at"/>.</summary>
    public IReadOnlySet<int> BoldAfterInsert(int at, int count)
    {
        // An empty set is returned as-is, so the shared default instance is kept.
        if (BoldLines.Count == 0) return BoldLines;

        // Indices at or after the insertion point move down by count; earlier ones keep their
        // place.
        return BoldLines.Select(i => i >= at ? i + count : i).ToHashSet();
    }

    /// <summary>The same report with the store-coverage notice printed after
    /// the title block, with the bold lines and the header position shifted.</summary>
    public ReportDocument WithCoverage(IReadOnlyList<string> coverage)
    {
        ArgumentNullException.ThrowIfNull(coverage);
        // An empty notice leaves the report unchanged, including bold and header positions.
        if (coverage.Count == 0) return this;

        var lines = Lines.ToList();
        var printed = lines.FindIndex(l => l.StartsWith("Printed ", StringComparison.Ordinal));
        // Without a "Printed " line the notice goes after the first line, or at index 0 when the
        // report has no lines.
        var at = printed < 0 ? Math.Min(lines.Count, 1) : printed + 1;

        lines.InsertRange(at, coverage);
        return this with
        {
            Lines = lines,
            TableHeaderLine = TableHeaderLine is { } h && h >= at ? h + coverage.Count : TableHeaderLine,
            BoldLines = BoldAfterInsert(at, coverage.Count)
        };
    }
}
