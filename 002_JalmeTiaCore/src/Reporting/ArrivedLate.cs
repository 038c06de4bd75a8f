#pragma warning disable CA1062, CA1812 // record types are instantiated by the aggregation

using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// What arrived after <paramref name="Day"/> was closed - put on the day's half page rather than
/// left off it, and rather than quietly changing it. An item that lands late, or was already
/// dated for some other day (a correction dated yesterday), belongs to the day it was dated,
/// and is named here so the day's figures are read together with what this says.
/// </summary>
public sealed record ArrivedLate(
    DateOnly Day,
    IReadOnlyList<CompletedSale> SalesOut,
    IReadOnlyList<CompletedSale> SalesIn,
    IReadOnlyList<SaleCorrection> CorrectionsOut,
    IReadOnlyList<SaleCorrection> CorrectionsIn)
{
    /// <summary>
    /// Z reports and drawer counts for the day that the day's page has already passed are told
    /// alongside the sales and the corrections they belong beside, so an audit reads one list of
    /// what reached the day after its page closed. Defaulted on the positional constructor, so
    /// landing the list changes no call that predates it.
    /// </summary>
    public IReadOnlyList<ZReportTaken> ZsOut { get; init; } = [];
    public IReadOnlyList<DrawerCount> CountsOut { get; init; } = [];

    /// <summary>
    /// The same late arrival for moved money - <see cref="MoneyOut"/> what was rung on this day
    /// but counted on another, and <see cref="MoneyIn"/> what is counted on this day but was rung
    /// on another. Movements counted on the day they were rung fall away.
    /// </summary>
    public IReadOnlyList<MovedMoney> MoneyOut { get; init; } = [];
    public IReadOnlyList<MovedMoney> MoneyIn { get; init; } = [];

    /// <summary>
    /// Every list defaults to empty, so this is true when nothing at all arrived late; Lines then
    /// yields nothing.
    /// </summary>
    public bool IsEmpty => SalesOut.Count + SalesIn.Count + CorrectionsOut.Count + CorrectionsIn.Count
        + ZsOut.Count + CountsOut.Count + MoneyOut.Count + MoneyIn.Count == 0;

    /// <summary>
    /// <paramref name="locks"/> decides which of the day's Z reports and drawer counts came after
    /// its page was closed; without them none are listed.
    /// </summary>
    public static ArrivedLate For(DateOnly day, IEnumerable<CompletedSale> sales,
        IEnumerable<SaleCorrection>? corrections = null,
        IEnumerable<ZReportTaken>? zs = null,
        DayLocks? locks = null,
        IEnumerable<MovedMoney>? money = null,
        IEnumerable<DrawerCount>? counts = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        // The sales are read twice, once per direction, so a lazy sequence is copied once to avoid
        // enumerating it again.
        var all = sales as IReadOnlyCollection<CompletedSale> ?? [.. sales];
        // Null corrections or money count as none, while null sales throws.
        var corrs = (corrections ?? []).ToList();
        // A movement counted on the day it was rung did not arrive late.
        var mv = (money ?? []).Where(m => m.RungOn != m.CountsOn).ToList();
        // Each list is ordered by its own timestamp, so lines print in the order the items
        // happened, not the order they were passed.
        return new ArrivedLate(day,
            SalesOut: [.. all.Where(s => s.RungOn == day && s.Day != day).OrderBy(s => s.CompletedAt)],
            SalesIn: [.. all.Where(s => s.Day == day && s.RungOn != day).OrderBy(s => s.CompletedAt)],
            CorrectionsOut: [.. corrs.Where(c => c.MovedFrom == day).OrderBy(c => c.RecordedAt)],
            CorrectionsIn: [.. corrs.Where(c => c.MovedFrom is { } from && from != day && c.LandsOn == day)
                                    .OrderBy(c => c.RecordedAt)])
        {
            // Z reports and drawer counts are filtered only through the locks; with no locks both
            // lists stay empty even when zs or counts are passed, and only the day's own items
            // that OnPage rejects are kept.
            ZsOut = locks is null ? [] : [.. (zs ?? [])
                .Where(z => z.Day == day && !locks.OnPage(day, z.Order, z.TakenAt))
                .OrderBy(z => z.TakenAt)],
            CountsOut = locks is null ? [] : [.. (counts ?? [])
                .Where(c => c.Day == day && !locks.OnPage(day, c.Order, c.At))
                .OrderBy(c => c.At)],
            MoneyOut = [.. mv.Where(m => m.RungOn == day).OrderBy(m => m.At)],
            MoneyIn = [.. mv.Where(m => m.CountsOn == day).OrderBy(m => m.At)],
        };
    }

    /// <summary>
    /// What goes on the paper, as words - pure, so tests assert the text, not the printed page.
    /// </summary>
    public IEnumerable<string> Lines()
    {
        // Money, sales and corrections that left the day share one heading, printed only when at
        // least one of them exists.
        if (SalesOut.Count + CorrectionsOut.Count + MoneyOut.Count > 0)
        {
            yield return "Arrived after this day was closed - not in this day's figures, counted on the day shown:";
            // Money moved out prints first, then sales, then corrections, under the same heading.
            foreach (var m in MoneyOut)
                yield return string.Create(CultureInfo.InvariantCulture, $"  {m.What,-24} {m.At.ToLocalTime():h:mm tt} {m.StationName,-14}{Money.Format(m.Amount),10}"
                    + $"   counted on {m.CountsOn:ddd d MMM}");
            foreach (var s in SalesOut)
                yield return string.Create(CultureInfo.InvariantCulture, $"  {s.Number,-10} {s.CompletedAt.ToLocalTime():h:mm tt} {s.StationName,-14}{Money.Format(s.Totals.Total),10}"
                    + $"   counted on {s.Day:ddd d MMM}");
            foreach (var c in CorrectionsOut)
                yield return string.Create(CultureInfo.InvariantCulture, $"  correction {c.Summary} - counted on {c.LandsOn:ddd d MMM}");
        }
        // Z reports and drawer counts get their own headings because they sit on their register's
        // paper rather than in the day's figures.
        if (ZsOut.Count > 0)
        {
            yield return "Z reports of this day that arrived after it was closed - on their register's own paper, not in these figures:";
            foreach (var z in ZsOut)
                yield return "  " + z.Describe();
        }
        if (CountsOut.Count > 0)
        {
            yield return "Drawer counts of this day that arrived after it was closed - on their register's own paper, not in these drawers:";
            foreach (var c in CountsOut)
                yield return string.Create(CultureInfo.InvariantCulture, $"  {c.StationName}: {(c.Kind == DrawerCountKind.OpeningFloat ? "opening float" : "count at the close")} {Money.Format(c.Amount)}, {c.Describe()}");
        }
        // Lines coming in show the full date with the time, since they were rung on another day;
        // lines going out show only the time plus the day they count on.
        if (SalesIn.Count + CorrectionsIn.Count + MoneyIn.Count > 0)
        {
            yield return "Counted on this day - dated a day already closed when they arrived:";
            foreach (var m in MoneyIn)
                yield return string.Create(CultureInfo.InvariantCulture, $"  {m.What,-24} {m.At.ToLocalTime():ddd d MMM h:mm tt} {m.StationName,-14}{Money.Format(m.Amount),10}");
            foreach (var s in SalesIn)
                yield return string.Create(CultureInfo.InvariantCulture, $"  {s.Number,-10} {s.CompletedAt.ToLocalTime():ddd d MMM h:mm tt} {s.StationName,-14}{Money.Format(s.Totals.Total),10}");
            foreach (var c in CorrectionsIn)
                yield return string.Create(CultureInfo.InvariantCulture, $"  correction {c.Summary} - dated {c.MovedFrom:ddd d MMM}");
        }
    }
}
