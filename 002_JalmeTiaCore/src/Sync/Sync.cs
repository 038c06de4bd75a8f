using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Sync;

/// <summary>What a computer offers: which register it is, which program version it runs, and
/// which version of each schema it holds.</summary>
public sealed record VersionAdvert(int Register, string ProgramVersion, IReadOnlyDictionary<string, int> Schemas)
{
    /// <summary>The schemas this one has that the other does not, or has only in an older version,
    /// each as its name and this one's version, in ordinal order.</summary>
    public IReadOnlyList<string> Beyond(VersionAdvert other)
    {
        ArgumentNullException.ThrowIfNull(other);

        var past = new List<string>();
        // Only schemas where this side is strictly ahead are listed; an equal version is left out,
        // and a schema only the other side holds is not listed here at all. For example, this side
        // {Tax: 3, Menu: 1} against the other side {Tax: 2} gives ["Menu 1", "Tax 3"].
        past.AddRange(Schemas
            .Where(kv => !other.Schemas.TryGetValue(kv.Key, out var theirs) || theirs < kv.Value)
            .Select(kv => kv.Key + " " + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Order(StringComparer.Ordinal));

        // The copy keeps the returned list separate from the working list, so callers cannot
        // change it through a cast.
        return [.. past];
    }
}

/// <summary>How two computers' schemas compare. The program version is not part of the
/// comparison.</summary>
public sealed record VersionComparison(
    bool TheyAreNewer,
    bool TheyAreOlder,
    IReadOnlyList<string> TheirsOnly,
    IReadOnlyList<string> MineOnly)
{
    public bool Same => !TheyAreNewer && !TheyAreOlder;
}

/// <summary>Compares what two computers advertise.</summary>
public static class VersionHandshake
{
    /// <summary>What each side has beyond the other. Both can be set at once when each holds
    /// something the other lacks.</summary>
    public static VersionComparison Compare(VersionAdvert mine, VersionAdvert theirs)
    {
        ArgumentNullException.ThrowIfNull(mine);
        ArgumentNullException.ThrowIfNull(theirs);

        // Schemas are compared by whatever names they carry, so one machine can hold a schema
        // another does not have at all.
        var TheirsOnly = theirs.Beyond(mine);
        // Each direction needs its own call, because Beyond never reports schemas held only by the
        // other side.
        var MineOnly = mine.Beyond(theirs);

        // The newer/older flags follow only from whether each list is empty. Missing schemas and
        // higher versions count the same, so both flags can be true together, and Same holds only
        // when neither side has anything beyond the other.
        return new VersionComparison(TheirsOnly.Count > 0, MineOnly.Count > 0, TheirsOnly, MineOnly);
    }
}
