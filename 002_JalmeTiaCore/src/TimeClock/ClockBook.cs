namespace JalmeTia.Core.TimeClock;

/// <summary>
/// Everything of the clock that a screen may show, taken as of one moment:
/// the folding (which of a person's saves stand), the effective punches (a
/// correction supersedes the punch it corrects, a removal hides the punch) and
/// the shifts the effective punches pair into (<see cref="ClockShift"/> cites
/// its punches).
/// </summary>
public sealed class ClockBook
{
    private readonly IReadOnlyList<ClockPunch> _punches;
    private readonly Dictionary<Guid, List<ClockShift>> _shifts = [];
    private readonly Dictionary<Guid, int> _folded = [];

    public ClockBook(IEnumerable<ClockPerson> saves, IEnumerable<ClockPunch> punches)
    {
        ArgumentNullException.ThrowIfNull(saves);
        ArgumentNullException.ThrowIfNull(punches);

        // A resealed save carries its sealed code into the save already read
        // under its id, and only when both have the same code - otherwise it is
        // ignored. Every other save replaces what came before it under its id.
        var alive = new Dictionary<Guid, (ClockPerson Person, int Count)>();
        // Counts every save read, resealed ones included, so a later count always means a later
        // save; the keeper of a folded group is picked by it.
        var count = 0;
        foreach (var save in saves)
        {
            count++;
            if (!save.Resealed)
            {
                alive[save.Id] = (save, count);
                continue;
            }

            // A resealed save with no earlier save under its id, or with a different code, changes
            // nothing; it never becomes a line of its own.
            if (alive.TryGetValue(save.Id, out var already) && string.Equals(already.Person.Code, save.Code, StringComparison.Ordinal))
                alive[save.Id] = (already.Person with { SealedCode = save.SealedCode }, already.Count);
        }

        // The lines that are the same person under two saved ids - the same
        // user or the same vendor. The later save speaks for the group.
        Dictionary<Guid, Guid> alias = [];
        foreach (var group in
            alive.Values.Where(x => x.Person.Kind == ClockPersonKind.User && x.Person.UserId is not null)
            .GroupBy(x => "u:" + x.Person.UserId!)
                .Concat(
                        alive.Values.Where(x => x.Person.Kind == ClockPersonKind.Vendor)
                            .GroupBy(x => "v:" + x.Person.VendorId)))
        {
            // A lone line has nothing to fold, and the guard keeps it out of _folded so FoldedInto
            // reports 0 for it.
            if (group.Count() <= 1) continue;
            // The highest count wins. Two saves for one user read third and seventh keep the
            // seventh's id, and the third's punches move under it.
            var keeper = group.MaxBy(x => x.Count).Person.Id;
            foreach (var line in group.Where(x => x.Person.Id != keeper))
                alias[line.Person.Id] = keeper;
            // Three saves of one vendor give the keeper 2 here.
            _folded[keeper] = group.Count() - 1;
        }

        People = [.. alive.Values.Where(x => !alias.ContainsKey(x.Person.Id)).Select(x => x.Person).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Id)];

        // A punch of a folded-away person is the same person's history under
        // the line it moved to.
        _punches = [.. punches.Select(p => alias.TryGetValue(p.PersonId, out var into) ? p with { PersonId = into } : p)];

        // Computed after aliasing so a folded person's corrections and removals group with the
        // same lines as before.
        Effective = Lines(_punches);
    }

    /// <summary>How many other saves of the same person <paramref name="personId"/>'s live save absorbed.</summary>
    public int FoldedInto(Guid personId) => _folded.GetValueOrDefault(personId);

    /// <summary>Every person, in folder order (name, then ID).</summary>
    public IReadOnlyList<ClockPerson> People { get; }

    /// <summary>The active people.</summary>
    public IReadOnlyList<ClockPerson> Active => [.. People.Where(p => p.Active)];

    public IReadOnlyList<EffectivePunch> Effective { get; }

    public ClockPerson? Person(Guid id) => People.FirstOrDefault(p => p.Id == id);

    public ClockPerson? ForUser(string userId)
        => People.FirstOrDefault(p => p.Kind == ClockPersonKind.User && p.UserId == userId);

    public ClockPerson? ForVendor(Guid vendorId)
        => People.FirstOrDefault(p => p.Kind == ClockPersonKind.Vendor && p.VendorId == vendorId);

    /// <summary>The person's punches, oldest first.</summary>
    public IReadOnlyList<EffectivePunch> PunchesOf(Guid personId)
    {
        return [.. Effective.Where(p => p.Current.PersonId == personId)];
    }

    /// <summary>The person's punches paired into shifts, oldest first - cached; a book is immutable.</summary>
    public IReadOnlyList<ClockShift> ShiftsOf(Guid personId)
    {
        if (!_shifts.TryGetValue(personId, out var shifts))
        {
            // Only the effective punches are paired, so a removed punch never opens or closes a
            // shift.
            shifts = Pair(personId, PunchesOf(personId));
            _shifts[personId] = shifts;
        }

        return shifts;
    }

    /// <summary>The open (never clocked out) shift, when <paramref name="personId"/> is still clocked in.</summary>
    public ClockShift? OpenShift(Guid personId)
    {
        var shifts = ShiftsOf(personId);
        // Only the last shift can be open, because Pair closes or leaves open at most one shift
        // and appends it at the end.
        return shifts is { Count: > 0 } && shifts[^1].IsOpen ? shifts[^1] : null;
    }

    /// <summary>
    /// What the next computer punch for <paramref name="personId"/> is -
    /// <see cref="PunchDirection.In"/> unless there is an open shift to end.
    /// </summary>
    public PunchDirection Next(Guid personId) => OpenShift(personId) is null
        ? PunchDirection.In
        : PunchDirection.Out;

    /// <summary>Clocked in right now - an open shift from an active line - who has been in longest first.</summary>
    public IReadOnlyList<(ClockPerson Person, ClockShift Shift)> ClockedIn
    {
        get
        {
            return [.. Active
                .Select(p => (Person: p, Shift: OpenShift(p.Id)))
                .Where(x => x.Shift is not null)
                .Select(x => (x.Person, Shift: x.Shift!))
                .OrderBy(x => x.Shift.In.At)];
        }
    }

    /// <summary>An employee's worked minutes over the days <paramref name="from"/>..<paramref name="to"/> (store days already - see <see cref="ClockShift.Day"/>).</summary>
    public long MinutesIn(Guid personId, DateOnly from, DateOnly to)
        => ShiftsOf(personId).Where(s => s.Day >= from && s.Day <= to).Sum(s => s.Minutes);

    /// <summary>Every person with their shifts over the days <paramref name="from"/>..<paramref name="to"/> - nobody who worked none of them among them.</summary>
    public IReadOnlyList<(ClockPerson Person, IReadOnlyList<ClockShift> Shifts)> Between(DateOnly from, DateOnly to)
    {
        return [.. People
            .Select(p =>
            {
                IReadOnlyList<ClockShift> mine = [.. ShiftsOf(p.Id).Where(s => s.Day >= from && s.Day <= to)];
                return (Person: p, Shifts: mine);
            })
            .Where(x => x.Shifts.Count > 0)];
    }

    /// <summary>
    /// Folds the edit history of every line into its current punch, drops
    /// the lines whose history ends in removal, and orders what is left by when
    /// it now happened, file order breaking ties.
    /// </summary>
    private static IReadOnlyList<EffectivePunch> Lines(IReadOnlyList<ClockPunch> punches)
    {
        // Keyed by punch id; when an id repeats among originals, the first in file order stands
        // and the rest are ignored.
        var firsts = punches.Where(p => p.Corrects is null)
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First());

        // GroupBy preserves source order, and EffectivePunch leads with the
        // current - the last correction of the line.
        var edits = punches.Where(p => p.Corrects is not null)
            .GroupBy(p => p.Corrects!.Value)
            .ToDictionary(g => g.Key, g => g.ToArray());

        // The file position of each id's first appearance, which breaks ties between punches at
        // the same instant.
        var order = punches.Select((p, i) => (p.Id, i)).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().i);

        var effective = new List<EffectivePunch>();
        foreach (var first in firsts.Values)
        {
            // A correction whose target has no original never appears, because only originals
            // start a line.
            var chain = edits.GetValueOrDefault(first.Id) ?? [];

            var current = chain.Length > 0 ? chain[^1] : first;
            // A removal only hides the line when it is the last edit; a correction after a removal
            // brings the line back.
            if (current.Source != PunchSource.Removed)
                effective.Add(new EffectivePunch(current, first, chain));
        }

        // Sorting on UtcTicks compares instants, so punches saved with different offsets still
        // order by when they happened.
        return [.. effective.OrderBy(l => l.At.UtcTicks).ThenBy(l => order[l.Current.Id])];
    }

    /// <summary>
    /// Pairs a person's effective punches, in order, into shifts. A clock in
    /// opens a shift unless one is open; the next clock out closes it. A clock
    /// out with nothing open, or a clock in with one still open, leaves its
    /// problem on the shift.
    /// </summary>
    private static List<ClockShift> Pair(Guid personId, IReadOnlyList<EffectivePunch> punches)
    {
        var combined = new List<ClockShift>();
        EffectivePunch? open = null;
        var problems = new List<string>();

        foreach (var punch in punches)
        {
            if (punch.Direction == PunchDirection.In)
            {
                // Problems restart with each new shift, so a stray clock-in lands only on the
                // shift still open.
                if (open is null)
                {
                    open = punch;
                    problems = [];
                }
                else
                {
                    // The extra clock-in is dropped and only noted, so the shift keeps running
                    // from the first one.
                    problems.Add($"Clocked in again at {ClockMinutes.Time(punch.At)} on {punch.Current.RegisterName} while already in - the first clock in counts.");
                }

                continue;
            }

            if (open is not null)
            {
                combined.Add(new ClockShift(personId, open, punch, problems));
                open = null;
                problems = [];
            }
            else
            {
                // A shift with no clock-in still appears, carrying the problem, so it is not lost
                // from reports.
                combined.Add(new ClockShift(personId, null, punch, ["Clocked out with no clock in before it - nothing counted until an admin adds the clock in."]));
            }
        }

        // Problems gathered while the shift is still open stay with it.
        if (open is not null)
            combined.Add(new ClockShift(personId, open, null, problems));

        return combined;
    }
}
