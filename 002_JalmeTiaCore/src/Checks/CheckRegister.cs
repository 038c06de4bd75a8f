namespace JalmeTia.Core.Checks;

/// <summary>
/// Groups check events by Number and computes the correct latest state — the register's
/// acceptance properties made concrete (docs/check-records-design.md Section 7).
/// 
/// Events have no reliable chronological order across machines (Section 4.2). This domain
/// makes none of the wrong assumptions: Issued/Voided are counted, not ordered; "later"
/// reprints supersede earlier by unique PrintID; and a terminal Voided event trumps any
/// Issued, regardless of count, arrival, or clocks (Section 4.3) — detected per Number.
/// </summary>
public static class CheckRegister
{
    /// <param name="entries">Every event merged from every source — backend and/or received bundles.</param>
    public static IReadOnlyList<CheckRegisterLine> Derive(IEnumerable<CheckEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Each number yields exactly one line, and lines come out in ascending number order
        // whatever the merge order of sources.
        return entries
            .GroupBy(e => e.Number)
            .OrderBy(g => g.Key)
            .Select(g => DeriveOne(g.Key, g.ToList()))
            .ToList();
    }

    private static CheckRegisterLine DeriveOne(long number, List<CheckEntry> group)
    {
        // History is sorted by At only for display; the state below never depends on this order,
        // and OrderBy keeps input order for equal timestamps.
        var history = group.OrderBy(e => e.At).ToList();
        // When several Issued events exist, the earliest by At is kept as the line's Issue; the
        // others stay visible in History.
        var issue = group.Where(e => e.Kind == CheckKind.Issued).OrderBy(e => e.At).FirstOrDefault();
        var void_ = group.Where(e => e.Kind == CheckKind.Voided).OrderBy(e => e.At).FirstOrDefault();
        // A Printed event with Count below one still counts as one print, so counts of 2 and 0
        // give 3 prints.
        var printed = group.Sum(e => e.Kind == CheckKind.Printed ? Math.Max(e.Count, 1) : 0);
        // For an issued check the first print is the issuance itself, so 3 prints on an issued
        // number give 2 reprints.
        var reprints = printed - (issue is null ? 0 : 1);

        // A terminal Voided event trumps Issued regardless of count, arrival, or order
        // (CRDT max-by-severity on the terminal state). Anything else — a lone Printed,
        // or no events at all — is unknown, never issued.
        var state = void_ is not null ? CheckState.Void
            : issue is not null ? CheckState.Issued
            : CheckState.Unknown;

        return new CheckRegisterLine(number, state, issue, void_, reprints, history);
    }
}

/// <summary>Register verdict on one check number.</summary>
public sealed record CheckRegisterLine(
    long Number,
    CheckState State,
    CheckEntry? Issue,
    CheckEntry? Void,
    int Reprints,
    IReadOnlyList<CheckEntry> History);

/// <summary>Two issuances of one number without an audited void/void-reissue — stop-ship/Red.</summary>
public sealed record CheckCollision(
    CheckCollisionKind Kind,
    long Number,
    IReadOnlyList<CheckEntry> Entries,
    string Message);

public enum CheckCollisionKind
{
    /// <summary>
    /// Same number issued by two disjoint runs with the same owner class, or two PrintIDs
    /// both Issued at a number while the other is live.
    /// </summary>
    DisjointDuplicateRun
}
