using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The single store's record of taken Z reports until the SQL Server database arrives (phase ⑦):
/// keeps them only for as long as the process runs, and allows each close exactly once even so.
/// </summary>
public sealed class InMemoryZReportRepository : IZReportRepository
{
    private readonly Lock _gate = new();
    private readonly List<ZReportTaken> _taken = [];

    /// <inheritdoc/>
    public IReadOnlyList<ZReportTaken> All()
    {
        lock (_gate) return [.. _taken];
    }

    /// <inheritdoc/>
    public void Record(ZReportTaken taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        lock (_gate)
        {
            // One close per register, day and cashier; the same register and day under another
            // cashier counts as a different close.
            if (_taken.Any(z => z.SameCloseAs(taken.Register, taken.Day, taken.CashierId)))
                throw new ArgumentException("That Z report is already taken.", nameof(taken));
            _taken.Add(taken);
        }
    }
}
