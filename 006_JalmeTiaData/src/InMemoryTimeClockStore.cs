using JalmeTia.Core.TimeClock;

namespace JalmeTia.Data;

/// <summary>The crew and their punches, kept where the program is running - for the demo
/// and for tests.</summary>
public sealed class InMemoryTimeClockStore : ITimeClockStore
{
    // Not SQLite, so lock: more than one thread may use the same object.
    private readonly Lock _gate = new();
    /// <summary>
    /// Saves append rather than replace, so the list keeps every saved row for a person in order;
    /// the last one for an id is the current one.
    /// </summary>
    private readonly List<ClockPerson> _people = [];
    /// <summary>
    /// Maps a person's id to a stamp renewed on every save; a conditional save compares the
    /// caller's stamp with this one.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _versions = [];
    private readonly List<ClockPunch> _punches = [];

    public IReadOnlyList<ClockPerson> People()
    {
        using var _ = _gate.EnterScope();
        // A copy, so the caller can enumerate it while other threads keep saving.
        return [.. _people];
    }

    public (IReadOnlyList<ClockPerson> People, IReadOnlyDictionary<Guid, Guid> Versions) Loaded()
    {
        using var _ = _gate.EnterScope();
        // Both copies are taken under one lock, so each stamp matches the rows returned with it.
        return ([.. _people], new Dictionary<Guid, Guid>(_versions));
    }

    public void Save(ClockPerson person) => Write(person, check: false, null);

    public void Save(ClockPerson person, Guid? loaded) => Write(person, check: true, loaded);

    private void Write(ClockPerson person, bool check, Guid? loaded)
    {
        ArgumentNullException.ThrowIfNull(person);
        if (person.Problem is { } why) { throw new ArgumentException(why, nameof(person)); }
        using var _ = _gate.EnterScope();
        if (check)
        {
            _versions.TryGetValue(person.Id, out var current);
            // A person never saved has no stamp, and a caller that loaded nothing passes null, so
            // a first save with null goes through.
            Guid? now = _versions.ContainsKey(person.Id) ? current : null;
            if (now != loaded)
            {
                // The row we read is not the one stored now: someone else saved it while we
                // were working. Say so rather than write over their change.
                var theirs = _people.LastOrDefault(p => p.Id == person.Id);
                throw new ClockPersonChangedMeanwhileException(theirs?.Name ?? person.Name);
            }
        }
        _people.Add(person);
        // A fresh stamp on every write, so anyone who loaded before this save is refused on
        // theirs.
        _versions[person.Id] = Guid.CreateVersion7();
    }

    public IReadOnlyList<ClockPunch> Punches()
    {
        using var _ = _gate.EnterScope();
        return [.. _punches];
    }

    public void Record(ClockPunch punch)
    {
        ArgumentNullException.ThrowIfNull(punch);
        if (punch.Problem is { } why) { throw new ArgumentException(why, nameof(punch)); }
        using var _ = _gate.EnterScope();
        _punches.Add(punch);
    }
}
