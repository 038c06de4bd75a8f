using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The booths held in memory, with the same two rules as <see cref="Sqlite.SqliteBoothRepository"/>:
/// a code is never repeated and an edited booth contests a save that does not know of the edit.
/// Where that database keeps <c>booth_versions</c>, this keeps a dictionary.
/// </summary>
/// <param name="booths">The list to start from: an empty list when omitted.</param>
public sealed class InMemoryBoothRepository(BoothList? booths = null) : IBoothRepository
{
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// The starting list is checked before anything else, and every booth is given a fresh version,
    /// so a save made against an older list is contested from the very first edit.
    /// </summary>
    private BoothList _list = (booths ?? BoothList.Empty) switch
    {
        var c when c.Problem(null) is { } problem => throw new ArgumentException(problem, nameof(booths)),
        var c => c.Normalised() with { Versions = c.Booths.ToDictionary(b => b.Id, _ => Guid.NewGuid()) }
    };

    /// <inheritdoc />
    public BoothList Current()
    {
        using (_gate.EnterScope()) return _list;
    }

    /// <inheritdoc />
    public IReadOnlyList<OverwrittenVersion> Save(BoothList before, BoothList after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // The check runs outside the lock because it reads only the two lists passed in.
        if (after.Problem(before) is { } problem) throw new ArgumentException(problem, nameof(after));

        var changed = after.ChangesFrom(before);
        using (_gate.EnterScope())
        {
            // A clash with a code already held refuses the whole save before any version moves.
            if (_list.CodeClash(changed) is { } code) throw new SaveRefusedException(code);

            var overwritten = new List<OverwrittenVersion>();
            // The versions are edited on a copy and only swapped in at the end, so a clash
            // part-way through leaves the stored versions as they were.
            var versions = new Dictionary<Guid, Guid>(_list.Versions);
            foreach (var record in changed)
            {
                // The same key as the database: the version the edit was made against.
                if (before.Versions.TryGetValue(record.Booth.Id, out var loaded)
                    && versions.TryGetValue(record.Booth.Id, out var now)
                    && loaded != now)
                    throw new ChangedMeanwhileException("Booth " + (_list.ById(record.Booth.Id)?.Code ?? record.Booth.Code));
                // Every changed booth gets a new version, so a second editor who loaded before
                // this save is contested next time.
                versions[record.Booth.Id] = Guid.NewGuid();
            }
            _list = _list.With(changed) with { Versions = versions };
            // Here this list is always empty: no save overwrites another's edit, because the check
            // above refuses that instead.
            return overwritten;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<OverwrittenVersion> Save(BoothList booths)
    {
        // Saving against the current list means no edit can be contested; the lock is held around
        // both reads, and System.Threading.Lock may be entered again by the thread that holds it.
        using (_gate.EnterScope()) return Save(_list, booths);
    }
}
