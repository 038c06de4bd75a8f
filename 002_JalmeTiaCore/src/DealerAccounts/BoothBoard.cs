/*
 * Works out where mall booths stand on a day: each booth's tenancies give it a state plus a
 * current, previous and upcoming tenancy, and these rows then feed counts, rent totals, per-dealer
 * groups and sorted listings. The list-level calls work from list.Normalised().
 */
using System.Globalization;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.DealerAccounts;

public static class BoothBoard
{
    /// <summary>
    /// Rounds with Money.Round, then prints thousands separators and two decimals in the invariant
    /// culture, so 1234.5 shows as 1,234.50 on any locale.
    /// </summary>
    public static string Amount(decimal amount) =>
        Money.Round(amount).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// Where one booth stands on one day.
    public static BoothOnDay On(Booth booth, IEnumerable<BoothTenancy> tenancies, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(booth);
        ArgumentNullException.ThrowIfNull(tenancies);

        var about = tenancies.Where(t => t.BoothId == booth.Id).ToList();
        // Covers is inclusive at both ends, so a tenancy whose move-out is the day itself still
        // counts; if tenancies overlap, the earliest move-in wins.
        var current = about
            .Where(t => t.Covers(day))
            .OrderBy(t => t.MoveIn)
            .FirstOrDefault();
        // Only ended tenancies qualify, and the latest move-out strictly before the day is taken,
        // so a move-out on the day leaves the tenancy current rather than previous.
        var previous = about
            .Where(t => t.MoveOut is { } out_ && out_ < day)
            .OrderByDescending(t => t.MoveOut)
            .FirstOrDefault();
        var upcoming = about
            .Where(t => t.MoveIn > day)
            .OrderBy(t => t.MoveIn)
            .FirstOrDefault();

        // A covering tenancy makes the booth Rented even when the booth is not Active; Closed is
        // used only for inactive booths with nobody in them.
        var state = current is not null
            ? BoothState.Rented
            : booth.Active ? BoothState.Free : BoothState.Closed;

        return new BoothOnDay(booth, state, current, previous, upcoming);
    }

    public static IReadOnlyList<BoothOnDay> On(BoothList list, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(list);
        var normal = list.Normalised();

        return normal.Booths.Select(b => On(b, normal.Tenancies, day)).ToArray();
    }

    public static IReadOnlyList<BoothOnDay> FreeOn(BoothList list, DateOnly day) =>
        On(list, day).Where(b => b.State == BoothState.Free).ToArray();

    public static BoothSummary Summarise(IEnumerable<BoothOnDay> booths)
    {
        ArgumentNullException.ThrowIfNull(booths);
        // Materialised once because the rows are counted and filtered five times below.
        var all = booths as IReadOnlyCollection<BoothOnDay> ?? booths.ToArray();

        // Rent is summed only over Rented rows, at each booth's full monthly rate.
        return new BoothSummary(
            all.Count,
            all.Count(b => b.State == BoothState.Rented),
            all.Count(b => b.State == BoothState.Free),
            all.Count(b => b.State == BoothState.Closed),
            all.Where(b => b.State == BoothState.Rented).Sum(b => b.Booth.MonthlyRent));
    }

    public static IReadOnlyDictionary<string, DealerBooths> ByDealer(
        IEnumerable<BoothOnDay> booths)
    {
        ArgumentNullException.ThrowIfNull(booths);

        return booths
            .Where(b => b.Renter is not null)
            .GroupBy(b => b.Renter!.DealerCode, Dealer.CodeComparer)
            .ToDictionary(
                g => g.Key,
                g => new DealerBooths(
                    g.Key,
                    g.Count(),
                    g.Sum(b => b.Booth.MonthlyRent)),
                Dealer.CodeComparer);
    }

    public static DealerBooths Of(BoothList list, string dealerCode, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(list);
        var held = list.Of(dealerCode, day);

        return new DealerBooths(
            Dealer.NormaliseCode(dealerCode ?? string.Empty),
            held.Count,
            held.Sum(b => b.MonthlyRent));
    }

    /// Rows by dealer or by status (free first), each then in booth code order.
    public static IReadOnlyList<T> Sort<T>(
        IEnumerable<T> rows, Func<T, BoothOnDay> of, BoothSort sort)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(of);
        var keyed = rows.Select(r => (Row: r, Booth: of(r))).ToList();

        // Dealer puts rows without a renter last and orders the rest by dealer code ordinally;
        // Status gives Free, Rented, then the rest; any other value makes every key equal, so the
        // stable sort leaves booth code alone to decide.
        var ordered = (sort switch
        {
            BoothSort.Dealer => keyed
                .OrderBy(k => k.Booth.Renter is null ? 1 : 0)
                .ThenBy(k => k.Booth.Renter?.DealerCode ?? string.Empty,
                         StringComparer.Ordinal),
            BoothSort.Status => keyed
                .OrderBy(k => k.Booth.State switch
                {
                    BoothState.Free => 0,
                    BoothState.Rented => 1,
                    _ => 2,
                }),
            _ => keyed.OrderBy(_ => 0),
        })
        .ThenBy(k => Booth.NormaliseCode(k.Booth.Booth.Code), StringComparer.Ordinal)
        .Select(k => k.Row)
        .ToArray();

        return ordered;
    }
}
