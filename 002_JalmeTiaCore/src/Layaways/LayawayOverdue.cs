using System.Globalization;

namespace JalmeTia.Core.Layaways;

/// <summary>The layaways that have passed their pick-up-by day without being picked up or
/// cancelled - and the line a till can print so somebody remembers them.</summary>
/// <remarks>
/// <para>The day is a promise to the <i>customer</i> ("we'll keep it until…"), not a deadline -
/// so nothing stops a pick-up after it, and this holds no expiry either: past the day it is
/// simply overdue.</para>
/// <para>Read against the store's own day, so a layaway stays the same layaway when the till's
/// clock is an hour ahead.</para></remarks>
public static class LayawayOverdue
{
    /// <summary>The overdue layaways, longest overdue first - the same order the till lists them in
    /// and the note names them in, so the printed nudge and the desk agree.</summary>
    public static IReadOnlyList<Layaway> PastDue(IEnumerable<Layaway> layaways, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(layaways);
        // Ordering by the earliest pick-up-by day puts the longest overdue first. Ordinal code
        // order breaks ties, so every till produces the same list for the same data.
        return [.. layaways.Where(l => l.Overdue(today))
            .OrderBy(l => l.Opened.PickupBy)
            .ThenBy(l => l.Opened.Code, StringComparer.Ordinal)];
    }

    /// <summary>The line to print so somebody remembers the overdue layaways - how many, and by how
    /// long the longest is overdue - or the empty string when there are none.</summary>
    public static string Nudge(IReadOnlyList<Layaway> pastDue, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(pastDue);
        // Having no overdue layaways gives the empty string, so a caller can print nothing rather
        // than a line about zero.
        if (pastDue.Count == 0) return "";
        // The longest overdue is the maximum over all of them. Because of the ordering in PastDue,
        // this is the first entry.
        var days = pastDue.Max(l => l.DaysOverdue(today));
        // The count is formatted with the invariant culture, so the printed line does not change
        // with the till's regional settings.
        var longest = days == 1 ? "1 day" : string.Create(CultureInfo.InvariantCulture, $"{days} days");
        return pastDue.Count == 1
            ? $"1 layaway is past its pick-up-by day, by {longest} ({pastDue[0].Opened.Code}). O lists it to print."
            : string.Create(CultureInfo.InvariantCulture, $"{pastDue.Count} layaways are past their pick-up-by day - the longest by {longest}. O lists them to print.");
    }
}
