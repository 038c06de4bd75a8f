using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Core.Sync;

public static class Crossing
{
    public const string SameMoment = "at the same moment on both registers";

    public const string Apart = "on both registers, each without the other's records at the time (apart, or one did not answer in time)";

    public static readonly TimeSpan SameMomentWindow = TimeSpan.FromSeconds(10);

    public static string Words(IEnumerable<(string Station, DateTimeOffset At)> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Sorting by time lets the inner loop stop at the first entry more than ten seconds later.
        var list = entries.OrderBy(e => e.At).ToList();

        // Within ten seconds and from another register: neither had the other's
        // records yet when this one took the payment.
        for (var i = 0; i < list.Count; i++)
            for (var j = i + 1; j < list.Count && list[j].At - list[i].At <= SameMomentWindow; j++)
                if (!string.Equals(list[i].Station, list[j].Station, StringComparison.Ordinal))
                    return SameMoment;

        return Apart;
    }

    // Stations and timestamps of the payments an overdraft came from: the one
    // that puts the balance below zero and the withdrawals shortly before it,
    // in time order.
    public static IEnumerable<(string Station, DateTimeOffset At)> Overdrawing(
        IEnumerable<StoredValueMove> moves)
    {
        ArgumentNullException.ThrowIfNull(moves);
        var ordered = moves.OrderBy(m => m.At).ToList();
        var balance = 0m;
        var crossed = -1;
        for (var i = 0; i < ordered.Count; i++)
        {
            balance += ordered[i].Amount;
            // Only a withdrawal that takes the balance below zero counts; a deposit leaving it
            // negative is skipped. The balance starts at zero, so the moves must cover the whole
            // history.
            if (balance >= 0 || ordered[i].Amount >= 0) continue;
            crossed = i;
            break;
        }

        if (crossed < 0) return [];

        var crossing = ordered[crossed].At;
        // Only withdrawals within ten seconds before the crossing, the crossing included, are
        // kept; later moves are never looked at.
        return ordered.Take(crossed + 1)
            .Where(m => m.Amount < 0 && crossing - m.At <= SameMomentWindow)
            .Select(m => (m.Invoice?.Register.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? m.StationName, m.At));
    }
}
