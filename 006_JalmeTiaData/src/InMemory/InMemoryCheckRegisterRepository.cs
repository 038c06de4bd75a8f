using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// An in-memory stand-in for the check register: the same checks and the same writing rule, with one lock for the whole write.
/// For tests and stand-in runs; the real thing is <see cref="SqliteCheckRegisterRepository"/>, and the two must behave the same.
/// </summary>
public sealed class InMemoryCheckRegisterRepository : ICheckRegisterRepository
{
    readonly Lock _gate = new();
    readonly List<CheckEntry> _entries = [];
    /// <summary>
    /// Incremented only under _gate. It numbers stamped entries across all writes, starting at 1.
    /// </summary>
    long _seq;
    int _register;
    public InMemoryCheckRegisterRepository(int register = 1)
    {
        _register = register;
    }

    public IReadOnlyList<CheckEntry> All()
    {
        using (_gate.EnterScope())
        {
            return [.. _entries];
        }
    }

    public IReadOnlyList<CheckEntry> Record(IReadOnlyList<CheckEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        using (_gate.EnterScope())
        {
            // The rule check sees the entries as they are inside the lock, so two concurrent
            // writes cannot both pass against the same older state.
            var register = new CheckRegister(_entries);
            // A refusal throws before anything is stamped or added, so the ledger and _seq stay
            // unchanged.
            CheckWriteCheck.Refuse(register, entries);
            // ++_seq runs first, so both sequence fields get the same new value: for the first
            // entry, EntryOrder(1, register, 1).
            var stamped = register.Stamped(entries).Select(e => e with { Order = new EntryOrder(++_seq, _register, _seq) }).ToList();
            _entries.AddRange(stamped);
            return stamped;
        }
    }

    public (IReadOnlyList<AccountPosting>, IReadOnlyList<CheckEntry>) RecordWithPostings(IDealerAccountRepository accounts, IReadOnlyList<AccountPosting> postings, IReadOnlyList<CheckEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(entries);
        using (_gate.EnterScope())
        {
            var register = new CheckRegister(_entries);
            // The checks are refused before posting, so a rejected batch never reaches the
            // accounts.
            CheckWriteCheck.Refuse(register, entries);
            // If posting throws, no entries have been added yet. Entries are added only after the
            // postings succeed.
            var posted = accounts.Post(postings);
            var stamped = register.Stamped(entries).Select(e => e with { Order = new EntryOrder(++_seq, _register, _seq) }).ToList();
            _entries.AddRange(stamped);
            return (posted, stamped);
        }
    }
}
