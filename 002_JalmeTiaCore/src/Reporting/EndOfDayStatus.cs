using System.Globalization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Reporting;

/// <summary>The register rows for one day, the Z reports still missing, and the sales rung after a Z
/// that covers them.</summary>
public sealed record EndOfDayStatus(
    DateOnly Day,
    IReadOnlyList<RegisterDay> Registers,
    IReadOnlyList<ZMissing> Missing,
    IReadOnlyList<SoldAfterZ> AfterZ)
{
    /// <summary>Counted but never Z'd: the money that arrived late for the day, which no Z covers.
    /// Zero when none.</summary>
    public int CountedWithoutZ { get; init; }

    /// <summary>No register worked the day, but money arrived late that belongs to it.</summary>
    public bool OnlyCounted => Registers.Count == 0 && CountedWithoutZ > 0;

    /// <summary>Tills of the shop that neither rang nor counted on the day, in numeric order.
    /// Empty when the caller passes no shop.</summary>
    public IReadOnlyList<IdleRegister> Idle { get; init; } = [];

    /// <summary>True when every register has its Z and the day has something to close.</summary>
    public bool Ready => Missing.Count == 0 && !NothingToClose;

    /// <summary>True when no register rang or counted on the day and nothing arrived late for it.</summary>
    public bool NothingToClose => Registers.Count == 0 && CountedWithoutZ == 0;

    /// <summary>How many register rows the screen will offer - every running till a row, idle
    /// or not.</summary>
    public int RegisterCount => Registers.Count + Idle.Count;

    /// <summary>What the day holds: every till that rang or counted, in numeric order, with the Z each
    /// has, the Zs still missing, and the sales rung after every Z that covers them.</summary>
    public static EndOfDayStatus For(
        DateOnly day, IEnumerable<CompletedSale> sales, IEnumerable<DrawerCount> counts,
        IEnumerable<ZReportTaken> zs, Func<int, bool>? retired = null,
        IEnumerable<IdleRegister>? shop = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(zs);

        // Sorting by completion and Z time lets later steps treat the last element as the latest.
        var ringed = sales.Where(s => s.RungOn == day).OrderBy(s => s.CompletedAt).ToList();
        var taken = zs.Where(z => z.Day == day).OrderBy(z => z.TakenAt).ToList();
        var names = new SortedDictionary<int, string>();
        // Stations come from sales first and counts second, and TryAdd keeps the first name per
        // register. The sorted keys give the numeric register order.
        foreach (var s in ringed) names.TryAdd(s.Number.Register, s.StationName);
        foreach (var c in counts.Where(c => c.Day == day)) names.TryAdd(c.Register, c.StationName);

        var registers = new List<RegisterDay>();
        var missing = new List<ZMissing>();
        foreach (var (number, name) in names)
        {
            var zsOfRegister = taken.Where(z => z.Register == number).ToList();
            var isRetired = retired?.Invoke(number) ?? false;
            registers.Add(new RegisterDay(number, name, zsOfRegister, isRetired));
            // A retired register still gets its row but is never listed as missing a Z.
            if (isRetired) continue;

            if (zsOfRegister.Count == 0)
            {
                missing.Add(new ZMissing(number, name, null, null));
                continue;
            }
            // Unnamed receipts are the single-till rule's business; attributed ones are closed by
            // a Z that names the cashier, or by one taken when no cashier served the register.
            if (zsOfRegister.Any(z => z.CashierId == null)) continue;
            foreach (var cashier in ringed
                         .Where(s => s.Number.Register == number && s.Cashier != null)
                         .Select(s => s.Cashier!).DistinctBy(c => c.Id))
            {
                if (!zsOfRegister.Any(z => string.Equals(
                    z.CashierId, cashier.Id, StringComparison.Ordinal)))
                    missing.Add(new ZMissing(number, name, cashier.Id, cashier.Name));
            }
        }

        var afterZ = new List<SoldAfterZ>();
        foreach (var sale in ringed)
        {
            // A Z covers a sale when it is on the same register and names no cashier, or the sale
            // names none, or both name the same cashier by ordinal Id.
            var zsCovering = taken.Where(z => z.Register == sale.Number.Register
                && (z.CashierId == null || sale.Cashier is null
                    || string.Equals(z.CashierId, sale.Cashier.Id, StringComparison.Ordinal))).ToList();
            if (zsCovering.Count == 0) continue;  // not closed by anyone - Missing
            // Only sales rung after every covering Z count as sold after Z; a sale between two Zs
            // is covered by the later one. The last covering Z is reported, since the list keeps
            // TakenAt order.
            if (zsCovering.All(z => z.TakenAt < sale.CompletedAt))
                afterZ.Add(new SoldAfterZ(sale, zsCovering[^1]));
        }

        return new EndOfDayStatus(day, registers, missing, afterZ)
        {
            Idle = shop?.Where(r => !names.ContainsKey(r.Register))
                       .DistinctBy(r => r.Register).OrderBy(r => r.Register).ToList()
                   ?? [],
        };
    }

    /// <summary>The day's status as its page shows it: only the drawer counts on the page, and each
    /// register's Zs split into those on the page and those taken after the close.</summary>
    public static EndOfDayStatus AsCounted(
        DateOnly day, IEnumerable<CompletedSale> sales, IEnumerable<DrawerCount> counts,
        IEnumerable<ZReportTaken> zs, DayLocks locks,
        Func<int, bool>? retired = null, IEnumerable<IdleRegister>? shop = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(zs);
        ArgumentNullException.ThrowIfNull(locks);
        // The Zs are enumerated twice, once for the page set and once inside For, so a one-shot
        // sequence is materialised first.
        var taken = zs as IReadOnlyCollection<ZReportTaken> ?? [.. zs];
        var onPage = ZsOnPage(day, taken, locks).Select(z => z.Id).ToHashSet();

        // Of the sales rung on the day, only those that belong to the day itself count toward its page.
        var page = For(day, sales.Where(s => s.RungOn != day || s.Day == day), CountsOnPage(day, counts, locks), taken, retired, shop);

        // Every Z of a register lands in exactly one of Zs or ZsAfterClose, decided by whether the
        // locks put it on the page.
        return page with
        {
            Registers = [.. page.Registers.Select(r => r with
            {
                Zs         = [.. r.Zs.Where(z => onPage.Contains(z.Id))],
                ZsAfterClose = [.. r.Zs.Where(z => !onPage.Contains(z.Id))],
            })],
        };
    }

    /// <summary>This status with the money that arrived late for the day counted: the late sales, the
    /// late corrections, and the moved money that counts on the day.</summary>
    public EndOfDayStatus Counting(ArrivedLate late, IEnumerable<MovedMoney>? money = null)
    {
        ArgumentNullException.ThrowIfNull(late);
        // Counting another day's late arrivals would put money under the wrong date, so a day
        // mismatch throws.
        if (late.Day != Day)
            throw new ArgumentException("What arrived late is another day's.", nameof(late));

        return this with
        {
            CountedWithoutZ = late.SalesIn.Count + late.CorrectionsIn.Count
                              + (money ?? []).Count(m => m.CountsOn == Day),
        };
    }

    /// <summary>The drawer counts that belong on a day's page: those of other days, and those of the
    /// day that its locks put on the page.</summary>
    public static IReadOnlyList<DrawerCount> CountsOnPage(DateOnly day, IEnumerable<DrawerCount> counts, DayLocks locks)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(locks);
        // Only this day's counts are filtered by its locks; counts of other days pass through
        // unchanged.
        return [.. counts.Where(c => c.Day != day || locks.OnPage(day, c.Order, c.At))];
    }

    /// <summary>The cash of the day's drawers: every move of <paramref name="onDay"/>, and those of
    /// <paramref name="placedOff"/> made on <paramref name="day"/> that one of the day's closing counts
    /// settled.</summary>
    public static IReadOnlyList<CashMove> DrawerCash(
        DateOnly day, IEnumerable<CashMove> onDay, IEnumerable<CashMove> placedOff, IEnumerable<DrawerCount> countsOnPage,
        Func<int, int>? drawerOf = null)
    {
        ArgumentNullException.ThrowIfNull(onDay);
        ArgumentNullException.ThrowIfNull(placedOff);
        ArgumentNullException.ThrowIfNull(countsOnPage);
        // With no drawer map given, each register is its own drawer.
        drawerOf ??= register => register;
        var closing = countsOnPage.Where(c => c.Day == day && c.Kind == DrawerCountKind.Closing).ToList();

        // A closing count settles a move when it was taken at or after the move: on the same drawer when
        // both name a register, otherwise on the move's station.
        bool Settles(DrawerCount c, CashMove m)
        {
            // A count taken before the move cannot have settled it, whatever the drawer.
            if (c.At < m.At) return false;
            // A register number of zero or less means no register, so the station decides.
            return m.Register > 0 && c.Register > 0
                ? drawerOf(c.Register) == drawerOf(m.Register)
                : c.Of(m.StationName);
        }
        bool CountedOver(CashMove m) => closing.Any(c => Settles(c, m));

        // Moves placed off the day join only when their business date is the day and a closing
        // count on the page settled them. Moves of onDay always stay.
        return [.. onDay, .. placedOff.Where(m => BusinessDate.Of(m.At) == day && CountedOver(m))];
    }

    /// <summary>The Z reports that belong on a day's page: those of other days, and those of the day
    /// that its locks put on the page.</summary>
    public static IReadOnlyList<ZReportTaken> ZsOnPage(DateOnly day, IEnumerable<ZReportTaken> zs, DayLocks locks)
    {
        ArgumentNullException.ThrowIfNull(zs);
        ArgumentNullException.ThrowIfNull(locks);
        return [.. zs.Where(z => z.Day != day || locks.OnPage(day, z.Order, z.TakenAt))];
    }

    /// <summary>Why the day cannot be taken - or null when it can be, and <paramref name="name"/> is who
    /// takes it.</summary>
    public string? TakeProblem(
        DateOnly today, IEnumerable<EndOfDayTaken> taken, string name, DayLocks? locks = null)
    {
        ArgumentNullException.ThrowIfNull(taken);
        // The checks run in a fixed order, and only the first problem is reported. A future day
        // goes before one already taken.
        if (Day > today) return "That day has not happened yet.";

        // A reopened day is not taken - the reopening is the fact that says so.
        var done = taken.Where(e => e.Day == Day && !(locks?.Reopened(e) ?? false))
                        .OrderBy(e => e.TakenAt).FirstOrDefault();
        if (done is not null)
            return done.Describe() + (done.Locks ? ", and locks the day - an admin can reopen it (F8)" : "")
                   + ". End of Day is taken once.";
        // NothingToClose is checked before Missing, so an empty day reports nothing to close
        // rather than missing Zs.
        if (NothingToClose)
            return string.Create(CultureInfo.InvariantCulture,
                $"Nothing was sold and no drawer was counted on {Day:ddd d MMM yyyy}: "
                + $"there is no day to close.");
        if (Missing.Count > 0)
            return "End of Day waits for every register's Z report. Still to take: "
                   + string.Join("; ", Missing.Select(m => m.Describe()))
                   + ". A Z report is taken on its own register (F11, Z, then F10); "
                   + "one taken on another register arrives when the two are connected.";
        // The name is checked last, so a missing name shows only once the day itself could close.
        if (string.IsNullOrWhiteSpace(name))
            return "Type who is closing the store - End of Day is taken in their name.";

        // Surrounding spaces do not count, so " Ann " counts as 3 characters. 41 characters after
        // trimming is refused.
        return name.Trim().Length > 40
            ? $"A name holds at most {40} characters." : null;
    }
}
