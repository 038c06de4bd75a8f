using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.Sqlite;

// The close history loaded for one transaction, and the locks built from it.
internal sealed class DayCloseCache
{
    public List<EndOfDayTaken>? Closes { get; set; }

    public List<EndOfDayReopened>? Reopens { get; set; }

    public DayLocks? Locks { get; set; }
}
