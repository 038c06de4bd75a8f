using JalmeTia.Core.Security;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// The drawers a Z reading would have read had the mall numbered them
/// after the people (Part CXLVI). The till moves to a new number after a
/// print jam, and the sum table is only a photograph of the numbering as
/// it stood that morning; where a retirement says which register replaced
/// it, the move is known and the photograph can be thrown away.
/// <para>
/// Both halves are needed and one of them is easy to forget:
/// <see cref="On"/> supplies the morning a day whose own reading would
/// otherwise have nothing to say about one of its tills, and the
/// reporting from Part CXLIII then asks whether any morning closed a
/// drawer the day's own reading did not - which <i>is</i> the morning
/// the move happened in, re-seeded and still empty.
/// </para>
/// </summary>
public static class ReplacedDrawers
{
    /// <summary>For each register <paramref name="list"/> retired INTO a
    /// successor on the day whose reading is being asked for, the register
    /// that runs now.</summary>
    /// <remarks>
    /// A chain (4 into 9 and 9 into 27, all on the day) comes out as
    /// 4 into 27, so a morning wearing either number finds where the
    /// drawer is now. A replacement retired the next day is not this day's
    /// move and is left alone, as is a retirement with nothing in it.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="list"/> is null.</exception>
    public static IReadOnlyDictionary<int, int> On(RegisterList list, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(list);

        // Only a retirement naming a successor other than itself, whose business date is the day
        // asked for, counts as a move; ToDictionary throws on a station retired twice that day.
        var moves = list.Records
            .Where(r => r.Retired is { ReplacedBy: { } into } && into != r.Station
                && BusinessDate.Of(r.Retired.At) == day)
            .ToDictionary(r => r.Station, r => r.Retired!.ReplacedBy!.Value);

        // Walk each chain to its end, carrying on from wherever the
        // previous link was replaced. The seen-set stops a chain that
        // loops back on itself from being walked forever.
        var resolved = new Dictionary<int, int>();
        foreach (var start in moves.Keys)
        {
            var seen = new HashSet<int> { start };
            var at = moves[start];
            // Add runs only after a successor is found, so a loop such as 4 into 9 and 9 into 4
            // stops once a number repeats; the start is seeded into seen so the walk ends on the
            // number it first revisits.
            while (moves.TryGetValue(at, out var next) && seen.Add(at))
            {
                at = next;
            }

            // With 4 into 9 and 9 into 27 on the day, both 4 and 9 resolve to 27.
            resolved[start] = at;
        }

        return resolved;
    }

    /// <summary>
    /// A photograph's drawer carried to the register that runs now; itself
    /// where the day being read never moved it, and where no one did. The
    /// map <see cref="On"/> builds, as a delegate for
    /// <see cref="ZReading.Reconcile(DateOnly, decimal, IReadOnlyList{CashDrawer}, Func{int, int}?)"/>.
    /// </summary>
    public static Func<int, int> Of(IReadOnlyDictionary<int, int> replaced)
    {
        ArgumentNullException.ThrowIfNull(replaced);

        // Registers absent from the map, including those moved on other days, map to themselves.
        return register => replaced.TryGetValue(register, out int at) ? at : register;
    }
}
