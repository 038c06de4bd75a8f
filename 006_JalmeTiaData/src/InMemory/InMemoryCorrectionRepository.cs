using JalmeTia.Core.Corrections;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The single store's register of today's corrections until the SQL Server database arrives (phase ⑦):
/// keeps them only for as long as the process runs.
/// </summary>
public sealed class InMemoryCorrectionRepository : ICorrectionRepository
{
    private readonly Lock _gate = new();
    private readonly List<SaleCorrection> _corrections = [];

    /// <summary>Which days are closed, read afresh on every All() so a day closed while the app is running moves every correction still being taken on it — absent, every correction counts on its own day.</summary>
    public Func<DayLocks>? Locks { get; init; }

    /// <summary>Today's sales, read afresh on every All() — only asked for when a correction of kind ApplyReturn is among them, to find the days its pieces count on.</summary>
    public Func<IReadOnlyList<CompletedSale>>? Sales { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<SaleCorrection> All()
    {
        // A snapshot — the caller walks the list while nobody can be adding to it from another register
        List<SaleCorrection> taken;
        lock (_gate) taken = _corrections.ToList();
        var locks = Locks?.Invoke();
        // Without closed days every correction is returned as recorded, and Sales is never asked
        // for.
        if (locks is null) return taken;
        // The day's sales are asked for only when there is such a return among them
        var sales = taken.Any(c => c.Kind == CorrectionKind.ReassignDealer) ? Sales?.Invoke() ?? [] : [];
        return [.. taken.Select(c => locks.Placed(c, null, DayLocks.PieceDays(c, sales)))];
    }

    /// <inheritdoc/>
    public void Record(SaleCorrection correction)
    {
        ArgumentNullException.ThrowIfNull(correction);
        lock (_gate) _corrections.Add(correction);
    }
}
