using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The dealer accounts held in memory, with the same two rules as
/// <see cref="Sqlite.SqliteDealerAccountRepository"/>: postings land in one batch, and a key
/// already posted is not posted again. The order of entry is kept here – within a living
/// app it is what says when two things happened.
/// </summary>
public sealed class InMemoryDealerAccountRepository : IDealerAccountRepository
{
    private readonly System.Threading.Lock _gate;
    private readonly List<AccountPosting> _postings;
    private readonly int _register;
    private long _seq;

    /// <param name="register">The till these postings are entered from.</param>
    public InMemoryDealerAccountRepository(int register = 1)
    {
        _register = register;
        _gate = new System.Threading.Lock();
        _postings = [];
    }

    /// <inheritdoc />
    public IReadOnlyList<AccountPosting> All()
    {
        using (_gate.EnterScope()) return [.. _postings];
    }

    /// <inheritdoc />
    public IReadOnlyList<AccountPosting> Post(IReadOnlyList<AccountPosting> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        using (_gate.EnterScope())
        {
            // The keys are gathered under the lock, so two batches that send the same key at once
            // still post it only once.
            var posted = _postings.Where(p => p.Key is not null).Select(p => p.Key!).ToHashSet(StringComparer.Ordinal);
            var fresh = new List<AccountPosting>();
            foreach (var p in postings)
            {
                // A key this store already holds is a resend, not a second posting: a device
                // that sends a key twice has entered the credit once.
                if (p.Key is not null && !posted.Add(p.Key)) continue;
                // Each posting is checked against what is stored plus the earlier postings of this
                // batch, so a batch cannot pass a rule that its own postings break together.
                DealerAccountWriteCheck.Refuse(p, [.._postings, ..fresh]);
                // The count only moves for a posting that is kept, so the entry numbers run with
                // no gaps.
                _seq++;
                // A code is held as it will be read, so the memory store behaves like the
                // database: a Dealer whose dealer field is "  17 " rather than "17" is the same
                // dealer here and there.
                fresh.Add(p with
                {
                    DealerCode = Dealer.NormaliseCode(p.DealerCode),
                    Order = new EntryOrder(_seq, _register, _seq)
                });
            }
            // Nothing is added until every posting has passed, so a refusal part-way leaves the
            // batch unposted.
            _postings.AddRange(fresh);
            return fresh;
        }
    }
}
