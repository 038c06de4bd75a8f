using System.Globalization;

namespace JalmeTia.Core.Sales;

/// <summary>A vendor featured sale: the dealer takes a percent off at the register while today falls in the window.</summary>
public sealed record DealerSale
{
    public DealerSale(Guid Id, string DealerCode, decimal Percent, DateOnly Start, DateOnly? End = null,
        string Note = null)
    {
        this.Id = Id;
        this.DealerCode = DealerCode;
        this.Percent = Percent;
        this.Start = Start;
        this.End = End;
        this.Note = Note;
    }

    /// <summary>Stable across syncs, so a correction to the same sale is the same row and not a new one beside it.</summary>
    public Guid Id { get; init; }

    public string DealerCode { get; init; }
    public decimal Percent { get; init; }

    /// <summary>The first day the discount applies - inclusive.</summary>
    public DateOnly Start { get; init; }

    /// <summary>The last day the discount applies - inclusive; null for a sale that runs until it is changed.</summary>
    public DateOnly? End { get; init; }

    public string Note { get; init; }

    public void Deconstruct(out Guid Id, out string DealerCode, out decimal Percent, out DateOnly Start, out DateOnly? End,
        out string Note)
    {
        Id = this.Id;
        DealerCode = this.DealerCode;
        Percent = this.Percent;
        Start = this.Start;
        End = this.End;
        Note = this.Note;
    }

    /// <summary>Whether the discount applies on a given day (inclusive window).</summary>
    public bool IsActiveOn(DateOnly day) => day >= Start && day <= (End ?? DateOnly.MaxValue);

    /// <summary>True when this sale and <paramref name="other"/> are one vendor's at once: the same code and a shared day, ends
    /// inclusive. Both the list check and the merge check use this one rule.</summary>
    public bool Overlaps(DealerSale other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Inclusive on both ends: a sale ending 10 Mar and another starting 10 Mar share that day
        // and overlap.
        return Dealer.CodeComparer.Equals(DealerCode, other.DealerCode)
            && Start <= (other.End ?? DateOnly.MaxValue)
            && other.Start <= (End ?? DateOnly.MaxValue);
    }

    /// <summary>The percent without trailing noise: 25 rather than 25.00.</summary>
    public string PercentText => Percent.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>The sale as the dealer screen's history line draws it: the percent, then when it runs.</summary>
    public string Describe(DateOnly today)
    {
        // Four cases: not started yet, already ended, running with an end, and open-ended; a sale
        // with no end that has started reads "no end date".
        string when = End is { } last
            ? Start > today
                ? $"{PercentText} off from {Day(Start, today)} to {Day(last, today)}"
                : last < today ? PercentText + $" off, ended {Day(last, today)}" : PercentText + $" off until {Day(last, today)}"
            : Start > today ? PercentText + $" off from {Day(Start, today)}" : PercentText + " off, no end date";

        return when;
    }

    private static string Day(DateOnly day, DateOnly today) =>
        day.ToString(day.Year == today.Year ? "d MMM" : "d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>One sale's editing and scheduling problem, worded for the cashier, or null when it can be saved.</summary>
    public string Problem()
    {
        if (string.IsNullOrWhiteSpace(DealerCode))
            return "A vendor sale needs a vendor.";

        // Example: 0 and 100.01 are refused, 100 is allowed.
        if (Percent <= 0 || Percent > 100)
            return DealerCode + "'s sale: the percent off must be more than 0 and at most 100.";

        if (End is { } end && end < Start)
            return DealerCode + "'s sale ends before it starts.";

        return null;
    }

    /// <summary>The single sale of <paramref name="dealerCode"/> applying on <paramref name="day"/>, earliest start winning any
    /// tie; null when none. One rule, one place: the sale's own date window, inclusive.</summary>
    public static DealerSale ActiveFor(IEnumerable<DealerSale> sales, string dealerCode, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(sales);

        // Start, then id: two of a vendor's sales sharing a start day have no meaningful tie-break, and an arbitrary one
        // would let two registers disagree about which discount applies.
        return sales.Where(s => Dealer.CodeComparer.Equals(s.DealerCode, dealerCode?.Trim()) && s.IsActiveOn(day))
            .OrderBy(s => s.Start)
            .ThenBy(s => s.Id)
            .FirstOrDefault();
    }

    /// <summary>The first problem among a vendor's sale pages - one row's own rules, then the same vendor's sales running at
    /// once - worded for the cashier, or null when every page can be saved. <paramref name="today"/> feeds those words, which
    /// name the sales the way the dealer screen's history lines do.</summary>
    public static string ListProblem(IEnumerable<DealerSale> sales, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(sales);

        List<DealerSale> list = sales.ToList();

        foreach (DealerSale sale in list)
        {
            // Each row's own rules come first, so an overlap is never named for a row that is
            // already invalid on its own.
            if (sale.Problem() is { } problem)
                return problem;
        }

        // Pairs are compared in list order, so the later row of the first overlapping pair is the
        // one named.
        for (int i = 0; i < list.Count; i++)
            for (int j = i + 1; j < list.Count; j++)
                if (list[i].Overlaps(list[j]))
                    return $"{list[j].DealerCode} would have two sales at once: {list[i].Describe(today)} and {list[j].Describe(today)}. "
                        + "A vendor can have one sale on any date.";

        return null;
    }

    /// <summary>Every pair of a vendor's sales <see cref="Overlaps(DealerSale)">running on the same dates</see> - the overlaps a
    /// merge can have introduced (two registers' edits, each fine on its own, meeting once they share a list). The earlier
    /// sale of each pair comes back as <see cref="DealerSaleOverlap.First"/>.</summary>
    public static IReadOnlyList<DealerSaleOverlap> Overlaps(IEnumerable<DealerSale> sales)
    {
        ArgumentNullException.ThrowIfNull(sales);

        // The ID is the last tie-break so the pairs come back in one fixed order on every register and every run.
        List<DealerSale> list = sales.OrderBy(s => Dealer.NormaliseCode(s.DealerCode), StringComparer.Ordinal)
            .ThenBy(s => s.Start)
            .ThenBy(s => s.Id)
            .ToList();

        List<DealerSaleOverlap> overlaps = [];

        for (int i = 0; i < list.Count; i++)
            for (int j = i + 1; j < list.Count; j++)
                if (list[i].Overlaps(list[j]))
                    overlaps.Add(new DealerSaleOverlap(list[i], list[j]));

        return overlaps;
    }

    /// <summary>The rows one sheet changed, as the sales new or altered and the ids of the rows the sheet removed. A sale left
    /// exactly as it was is neither, so two colliding edits do not both claim every unchanged row.</summary>
    public static (IReadOnlyList<DealerSale> recorded, IReadOnlyList<Guid> removed) ChangesFrom(
        IEnumerable<DealerSale> before, IEnumerable<DealerSale> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Both sheets normalised; the earlier sheet de-duplicated by id, the first copy of a repeated id winning.
        Dictionary<Guid, DealerSale> was = before.GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First().Normalised());
        // The after sheet is not de-duplicated, so a repeated id there is recorded once for each
        // copy that differs.
        List<DealerSale> kept = after.Select(s => s.Normalised()).ToList();
        HashSet<Guid> keptIds = kept.Select(s => s.Id).ToHashSet();

        // A row put back exactly as it was changed nothing.
        IReadOnlyList<DealerSale> recorded = [.. kept.Where(s => !was.TryGetValue(s.Id, out DealerSale seen) || seen != s)];

        // An id that is only in after counts as recorded, never as removed; only ids missing from
        // after are removed.
        IReadOnlyList<Guid> removed = [.. was.Keys.Where(id => !keptIds.Contains(id))];

        return (recorded, removed);
    }

    /// <summary>The first thing wrong with a merged list INTRODUCED by the rows in <paramref name="changed"/>, or null. Only
    /// the changed rows' own problems, and overlaps that involve a changed row, are named.</summary>
    public static string ProblemFor(IEnumerable<DealerSale> result, IEnumerable<DealerSale> changed, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(changed);

        HashSet<Guid> ids = changed.Select(s => s.Id).ToHashSet();
        List<DealerSale> merged = result.ToList();

        // Rows with a changed id that are not in the result are skipped without a word.
        foreach (DealerSale sale in merged.Where(s => ids.Contains(s.Id)))
        {
            if (sale.Problem() is { } problem)
                return problem;
        }

        // An overlap between two unchanged rows is left out, so a merge is not blamed for a
        // conflict that was already there.
        return Overlaps(merged).FirstOrDefault(o => ids.Contains(o.First.Id) || ids.Contains(o.Second.Id)) is { } overlap
            ? $"{overlap.Second.DealerCode} would have two sales at once: {overlap.First.Describe(today)} and {overlap.Second.Describe(today)}. "
                + "A vendor can have one sale on any date."
            : null;
    }

    /// <summary>This sale as it is stored: its vendor code normalised (a missing code as an empty one), its note trimmed, and
    /// a note that is only whitespace treated as no note at all.</summary>
    public DealerSale Normalised() => this with
    {
        DealerCode = Dealer.NormaliseCode(DealerCode ?? string.Empty),
        Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
    };
}

/// <summary>Two of one vendor's sales that run on the same dates - the state a merge of two registers' edits can produce
/// (<see cref="DealerSale.Overlaps(DealerSale)"/>), surfaced so the conflict can be told to the cashier.</summary>
public sealed record DealerSaleOverlap(DealerSale First, DealerSale Second)
{
    /// <summary>What the conflict is worth stating as, once: which percentage applies and that either can be ended.</summary>
    public string Describe(DateOnly today) =>
        $"{Dealer.NormaliseCode(First.DealerCode)} has two sales at once - {First.Describe(today)} and {Second.Describe(today)} - "
        + "saved on the two registers while they were apart. The first applies until one is changed or ended.";
}
