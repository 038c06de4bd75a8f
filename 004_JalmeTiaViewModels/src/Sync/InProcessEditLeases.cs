/*
 * Takes, releases and breaks record leases for one register against a LeaseTable shared in the
 * process, answering at once through completed tasks. HolderOf reports only another register's
 * hold, and TakeAsync leans on it and on the table's Connected flag to choose its answer. Changed
 * forwards to the table's event, so subscribers hear changes made by any register.
 */
namespace JalmeTia.ViewModels.Sync;

using System;
using System.Linq;
using System.Threading.Tasks;

// Leases kept in one table that every register in the process shares. While the table is not connected,
// nothing is held and every other register counts as unreachable.
public sealed class InProcessEditLeases(LeaseTable table, int register, Func<DateTimeOffset> now) : IEditLeases
{
    public event EventHandler? Changed
    {
        add => table.Changed += value;
        remove => table.Changed -= value;
    }

    public int Asked { get; private set; }

    public LeaseHolder? HolderOf(string recordKey)
    {
        if (!table.Connected)
        {
            return null;
        }

        // A record held by this register counts as free here, so a register never sees itself as
        // the holder.
        if (table.Of(recordKey) is not var (held, user, since) || held == register)
        {
            return null;
        }

        return new LeaseHolder(held, user, since);
    }

    public Task<LeaseAnswer> TakeAsync(string recordKey, string user)
    {
        // Counts every take attempt, including refused ones and ones made while disconnected;
        // BreakAsync is not counted.
        Asked++;

        if (!table.Connected)
        {
            return Task.FromResult(new LeaseAnswer(null, [.. table.Registers.Where(r => r != register)]));
        }

        if (HolderOf(recordKey) is { } theirs)
        {
            return Task.FromResult(new LeaseAnswer(theirs, Array.Empty<int>()));
        }

        // Any entry still present here is this register's own, so taking it again keeps its first
        // Since time.
        table.Set(recordKey, register, user, table.Of(recordKey)?.Since ?? now());
        return Task.FromResult(LeaseAnswer.Yours);
    }

    public void Release(string recordKey)
    {
        if (!table.Connected || table.Of(recordKey) is not var (held, _, _) || held != register)
        {
            return;
        }

        table.Clear(recordKey);
    }

    public Task<LeaseAnswer> BreakAsync(string recordKey, string user)
    {
        if (!table.Connected)
        {
            return Task.FromResult(new LeaseAnswer(null, [.. table.Registers.Where(r => r != register)]));
        }

        // Overwrites whoever holds the record, another register included, and restarts Since at
        // now().
        table.Set(recordKey, register, user, now());
        return Task.FromResult(LeaseAnswer.Yours);
    }
}
