using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The single store's register of drawer counts until the SQL Server database arrives (phase ⑦): keeps them
/// only for as long as the process runs.
/// </summary>
public sealed class InMemoryDrawerCountRepository(IZReportRepository? zReports = null) : IDrawerCountRepository
{
    private readonly Lock _gate = new();
    private readonly List<DrawerCount> _counts = [];

    /// <inheritdoc/>
    public IReadOnlyList<DrawerCount> All()
    {
        lock (_gate) return [.. _counts];
    }

    /// <inheritdoc/>
    public void Record(DrawerCount count)
    {
        ArgumentNullException.ThrowIfNull(count);
        // Only floats are checked, and only when Z reports are available; any other count is
        // recorded without a check.
        if (count.Kind == DrawerCountKind.OpeningFloat && zReports is not null)
        {
            // A float is checked against the Z reports already taken
            var bad = DrawerCount.FloatProblem(count.Register, count.Day, count.Day, zReports.All());
            if (bad is not null) throw new ArgumentException(bad, nameof(count));
        }
        // The check runs outside this lock, so a Z report recorded between the check and this add
        // is not seen by it.
        lock (_gate) _counts.Add(count);
    }
}
