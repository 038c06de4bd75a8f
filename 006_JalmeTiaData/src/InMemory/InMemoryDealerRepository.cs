using JalmeTia.Core;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// Vendors kept in process memory. A vendor's <b>code</b> is its identity —
/// unique and, once saved, not changed — so renaming one is just
/// a save under its code. A vendor saved without an id is paired with the
/// one already kept under its code, else gets a UUIDv7 minted then.
/// </summary>
public sealed class InMemoryDealerRepository : IDealerRepository
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Each row pairs the vendor with a stamp that is replaced on every save, so a stale stamp
    /// reveals a change made meanwhile.
    /// </summary>
    private readonly Dictionary<Guid, (Dealer Dealer, Guid Version)> _byId = new();
    /// <summary>
    /// One vendor per code, sorted by code ignoring case; rebuilt whole on each save and read by
    /// Find and Search.
    /// </summary>
    private List<Dealer> _shown = [];

    public InMemoryDealerRepository(IEnumerable<Dealer> dealers)
    {
        ArgumentNullException.ThrowIfNull(dealers);
        // Each seed goes through the same checks as any save, so two seeds sharing a code under
        // different ids make the constructor throw.
        foreach (var dealer in dealers) Save(dealer);
    }

    public Dealer? Find(string code)
    {
        using (_gate.EnterScope())
            return _shown.FirstOrDefault(d =>
                Dealer.CodeComparer.Equals(d.Code, code?.Trim()));
    }

    public IReadOnlyList<Dealer> Search(string text)
    {
        text = text?.Trim() ?? string.Empty;
        using (_gate.EnterScope()) return [.. _shown.Where(d => d.Matches(text))];
    }

    public Dealer? ById(Guid id)
    {
        using (_gate.EnterScope()) return _byId.TryGetValue(id, out var row) ? row.Dealer : null;
    }

    public Guid? VersionOf(Guid id)
    {
        using (_gate.EnterScope()) return _byId.TryGetValue(id, out var row) ? row.Version : null;
    }

    public (Dealer Dealer, Guid? Version)? Loaded(Guid id)
    {
        using (_gate.EnterScope()) return _byId.TryGetValue(id, out var row) ? (row.Dealer, row.Version) : null;
    }

    public Dealer Add(Dealer dealer) => Keep(dealer, adding: true, null).Kept;
    public Dealer Save(Dealer dealer) => Keep(dealer, adding: false, null).Kept;

    public DealerSaved Change(Dealer dealer, Guid? loaded) =>
        Keep(dealer, adding: false, loaded);

    public IReadOnlyList<DealerCollision> Collisions() => Array.Empty<DealerCollision>();

    /// <param name="adding">
    /// Keep this only as a new vendor: refused if any vendor shown already
    /// has the code.
    /// </param>
    /// <param name="loaded">
    /// The version the opener had (null for a save of new information, which
    /// opens nothing) — the recording is kept only if it still stands, and
    /// this refuses without writing otherwise.
    /// </param>
    private DealerSaved Keep(Dealer dealer, bool adding, Guid? loaded)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        var problem = dealer.Problem();
        if (problem is not null) throw new ArgumentException(problem, nameof(dealer));

        var normal = dealer.Normalised();
        using var _ = _gate.EnterScope();

        // Compared with plain equality on the normalised code, which must agree with the ordinal
        // grouping that builds the shown list.
        var taken = _shown.FirstOrDefault(d => d.Code == normal.Code);
        if (adding && taken is not null) throw new DealerCodeTakenException(taken);

        // The Id is kept when the code is — UUIDv7 never changes once set.
        // A previously unsaved code arrives with Empty Id: paired with any
        // kept identity, else a UUIDv7 minted now.
        var dealerToKeep = normal with
        {
            Id = normal.Id != Guid.Empty ? normal.Id : taken?.Id ?? Guid.CreateVersion7(),
        };

        // An id already stored must still carry the same code and, when a loaded stamp is given,
        // that stamp must be the current one.
        if (_byId.TryGetValue(dealerToKeep.Id, out var row))
        {
            if (row.Dealer.Code != dealerToKeep.Code) throw new ArgumentException(
                $"A vendor's code is fixed once saved: this is {row.Dealer.Code} " +
                $"({row.Dealer.Name}), not {dealerToKeep.Code}.", nameof(dealer));
            //fresh work against something changed since is refused, not overwritten.
            if (loaded is { } version && version != row.Version)
                throw new DealerChangedMeanwhileException(dealerToKeep.Code);
        }
        else if (taken is not null) throw new DealerCodeTakenException(taken);

        // Checked against every stored vendor, including the one being replaced, so that row's own
        // aliases are part of the check.
        var aliasProblem = dealerToKeep.AliasProblem(_byId.Values.Select(r => r.Dealer));
        if (aliasProblem is not null) throw new ArgumentException(aliasProblem, nameof(dealer));

        // A fresh random stamp on every write, even when nothing changed, makes any earlier loaded
        // stamp stale.
        _byId[dealerToKeep.Id] = (dealerToKeep, Guid.NewGuid());
        // If two ids ever shared a code, the lowest id would win, so the shown list stays one per
        // code.
        _shown = [.. _byId.Values.Select(r => r.Dealer)
            .GroupBy(d => d.Code, StringComparer.Ordinal)
            .Select(g => g.OrderBy(d => d.Id).First())
            .OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase)];
        // Nothing is reported as overwritten, because a conflict throws before anything is
        // written.
        return new DealerSaved(dealerToKeep, null);
    }
}
