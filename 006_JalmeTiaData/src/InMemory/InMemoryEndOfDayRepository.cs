using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The End of Days held in memory, with the same two rules as
/// <see cref="Sqlite.SqliteEndOfDayRepository"/>: a day that already has a reading may be
/// taken again only if a reopen covers that reading; and only a locked day may be reopened.
/// </summary>
/// <remarks>
/// The open day has no record of its own anywhere – its readings are computed from the day's
/// receipts – so neither does it here: "the latest reading" simply does not see it.
/// </remarks>
public sealed class InMemoryEndOfDayRepository : IEndOfDayRepository
{
    private readonly System.Threading.Lock _gate = new();
    private readonly List<EndOfDayTaken> _taken = [];
    private readonly List<EndOfDayReopened> _reopened = [];

    /// <inheritdoc />
    public IReadOnlyList<EndOfDayTaken> All()
    {
        // The copy is taken under the lock, so a caller can go over the list while another thread
        // records a day.
        using (_gate.EnterScope()) return [.. _taken];
    }

    /// <inheritdoc />
    public IReadOnlyList<EndOfDayReopened> Reopened()
    {
        using (_gate.EnterScope()) return [.. _reopened];
    }

    /// <inheritdoc />
    public DayLocks Locks()
    {
        using (_gate.EnterScope()) return DayLocks.From([.. _taken], [.. _reopened]);
    }

    /// <inheritdoc />
    public void Record(EndOfDayTaken taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        using (_gate.EnterScope())
        {
            // The locks are worked out from the lists as they stand under the lock, so two tills
            // recording the same day at once cannot both pass the check.
            var locks = DayLocks.From(_taken, _reopened);
            if (_taken.Any(e => e.Day == taken.Day && !locks.Reopened(e)))
                throw new ArgumentException("That day's End of Day is already taken.", nameof(taken));
            // Covers is cleared on the way in, so a record is never stored carrying a reopen link
            // that the caller set.
            _taken.Add(taken with { Covers = null });
        }
    }

    /// <inheritdoc />
    public void Reopen(EndOfDayReopened reopened)
    {
        ArgumentNullException.ThrowIfNull(reopened);
        using (_gate.EnterScope())
        {
            var locks = DayLocks.From(_taken, _reopened);
            // A day that was never taken, or is already reopened, is refused here.
            if (!locks.IsLocked(reopened.Day))
                throw new ArgumentException("That day is not locked: there is nothing to reopen.", nameof(reopened));
            _reopened.Add(reopened with { Covers = null });
        }
    }
}
