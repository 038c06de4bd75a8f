namespace JalmeTia.Core.Reporting;

/// <summary>
/// What cash was in the drawer, where it should have been, and whether it was.
/// </summary>
/// <param name="StationName">The station the drawer was rung on.</param>
/// <param name="Day">The business date.</param>
public sealed record CashDrawer(string StationName, DateOnly Day)
{
    /// <summary>The register the drawer belongs to, or 0 where none is known.</summary>
    public int Register { get; init; }

    /// <summary>What was put in the tray at the start of the shift. May be missing:
    /// a shift with no OpeningFloat row is reported as such, not as short by the whole till.</summary>
    public DrawerCount? Float { get; init; }

    /// <summary>What was actually there at close.</summary>
    public DrawerCount? Count { get; init; }

    /// <summary>Money an operator paid IN to the till, as a positive number.</summary>
    public decimal CashIn { get; init; }

    /// <summary>Money paid OUT, as a POSITIVE number.</summary>
    public decimal PaidOut { get; init; }

    /// <summary>Cash movements stamped after the count, which the count could not have seen.</summary>
    public int MovesAfterCount { get; init; }

    /// <summary>The sum of those movements.</summary>
    public decimal CashAfterCount { get; init; }

    /// <summary>
    /// Without a float, Expected, ExpectedAtCount and OverShort are all null. The drawer is then
    /// reported as missing its float rather than as short.
    /// </summary>
    public bool FloatMissing => Float is null;

    /// <summary>Opening float, plus cash in, minus cash out. Unknown without a float.</summary>
    public decimal? Expected => Float is { } opening ? opening.Amount + CashIn - PaidOut : null;

    /// <summary>What the drawer should have held when it was counted.</summary>
    public decimal? ExpectedAtCount => Count is not null && Expected is { } expected ? expected - CashAfterCount : null;

    /// <summary>The count against what was expected at the count.</summary>
    public decimal? OverShort => Count is { } count && ExpectedAtCount is { } expected ? count.Amount - expected : null;

    /// <summary>
    /// A drawer whose only movements net to zero still counts, because CashIn and PaidOut are kept
    /// separately.
    /// </summary>
    public bool HasActivity => CashIn != 0 || PaidOut != 0 || Float is not null || Count is not null;

    /// <summary>
    /// The word the report shows for an over/short amount.
    /// </summary>
    public static string Verdict(decimal overShort) => overShort == 0 ? "balances" : overShort > 0 ? "OVER" : "SHORT";

    /// <summary>
    /// The other station names this drawer's rows were posted under, in the order they were seen.
    /// </summary>
    public IReadOnlyList<string> EarlierNames { get; init; } = [];

    /// <summary>
    /// The registers whose rows were carried on to this drawer.
    /// </summary>
    public IReadOnlyList<int> CarriesOn { get; init; } = [];

    /// <summary>
    /// One station's drawer for the day.
    /// </summary>
    /// <param name="moves">Every till movement on file. Only this drawer's business date is read.</param>
    /// <param name="counts">Every float and count on file.</param>
    /// <param name="register">The register this lane rings on. 0 finds the drawer by station name.</param>
    /// <param name="drawerOf">The register a register was carried on to, where the file says so.</param>
    public static CashDrawer For(string stationName, DateOnly day, IEnumerable<CashMove> moves,
        IEnumerable<DrawerCount> counts, int register = 0, Func<int, int>? drawerOf = null)
    {
        ArgumentNullException.ThrowIfNull(stationName);
        ArgumentNullException.ThrowIfNull(moves);
        ArgumentNullException.ThrowIfNull(counts);

        // Moves are filtered by business date, not by calendar date, so a late-night sale lands on
        // the day BusinessDate assigns to it.
        var mine = moves.Where(m => BusinessDate.Of(m.At) == day).ToList();

        // Without a register, the drawer is found by its station name alone.
        if (register <= 0)
        {
            // The counts are materialized once here, because Latest reads them twice, once for the
            // float and once for the close.
            var theirs = counts as IReadOnlyCollection<DrawerCount> ?? [.. counts];
            return Reckon(stationName, day,
                register: 0,
                mine: [.. mine.Where(m => Same(m.StationName, stationName))],
                opening: DrawerCount.Latest(theirs, stationName, day, DrawerCountKind.OpeningFloat),
                closing: DrawerCount.Latest(theirs, stationName, day, DrawerCountKind.Closing),
                earlier: []);
        }

        var its = counts.Where(c => c.Day == day).ToList();
        // The carried-on registers must be read here, before Carry rewrites the register numbers.
        // After that rewrite no row still carries its old register.
        var carrying = CarriedOn(mine, its, drawerOf);
        (mine, its) = Carry(mine, its, drawerOf);
        // This drawer's own name and register are added to the owners list, so rows posted under
        // this station name with no register are claimed by this register.
        var owners = RegisterNames.Owners([.. Numbered(mine, its), (stationName, register)]);
        return OfRegister(stationName, day, register,
            [.. mine.Where(m => RegisterNames.Belongs(register, m.Register, m.StationName, owners))],
            [.. its.Where(c => c.Register == register)]) with { CarriesOn = carrying.GetValueOrDefault(register, []) };
    }

    /// <summary>
    /// Every drawer that saw activity on the day: one per register, and one per station name
    /// that no register could be found for.
    /// </summary>
    public static IReadOnlyList<CashDrawer> Every(DateOnly day, IEnumerable<CashMove> moves,
        IEnumerable<DrawerCount> counts, Func<string, int?>? registerOf = null, Func<int, string?>? nameOf = null,
        Func<int, int>? drawerOf = null)
    {
        ArgumentNullException.ThrowIfNull(moves);
        ArgumentNullException.ThrowIfNull(counts);

        var mine = moves.Where(m => BusinessDate.Of(m.At) == day).ToList();
        var theirs = counts.Where(c => c.Day == day).ToList();
        // Which registers were carried on is read before the rows are moved onto their drawers.
        var carried = CarriedOn(mine, theirs, drawerOf);
        (mine, theirs) = Carry(mine, theirs, drawerOf);
        var numbered = Numbered(mine, theirs).ToList();
        // Only registers that nameOf can name take part in ownership. This lets a register claim
        // rows posted under its own configured name.
        var registers = numbered.Select(x => x.Register).Distinct().ToList()
            .Select(n => (Name: nameOf?.Invoke(n), Register: n))
            .Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(x => (Name: x.Name!, x.Register)).ToList();
        var owners = RegisterNames.Owners([.. numbered, .. registers]);
        // A row without a register belongs to the register its name was posted under, and to
        // the register looked up for the name only if that name never appears on a register.
        var namesOnRegisters = new HashSet<string>(numbered.Concat(registers)
            .Select(x => x.Name.Trim()), StringComparer.OrdinalIgnoreCase);
        // A name first resolves to the register it was actually posted under. The registerOf
        // lookup is a fallback for names never seen on any register, so a lookup cannot pull a
        // name away from the register it was posted on. A name that resolves nowhere gives 0,
        // which means the drawer is reckoned by name.
        int OwnerOf(string name) => owners.TryGetValue(name.Trim(), out var r) ? r
            : !namesOnRegisters.Contains(name.Trim()) && registerOf?.Invoke(name) is > 0 and int n ? n : 0;

        var all = new List<CashDrawer>();
        var mineAt = mine.Select(m => (m, Register: m.Register > 0 ? m.Register : OwnerOf(m.StationName))).ToList();
        var theirsAt = theirs.Select(c => (c, Register: c.Register > 0 ? c.Register : OwnerOf(c.StationName))).ToList();

        // Each register with any row gets exactly one drawer. Rows resolved to 0 are left for the
        // name-based loop below.
        foreach (var number in mineAt.Select(x => x.Register)
            .Concat(theirsAt.Select(x => x.Register)).Where(n => n > 0).Distinct())
        {
            var mineHere = mineAt.Where(x => x.Register == number).Select(x => x.m).ToList();
            var theirsHere = theirsAt.Where(x => x.Register == number).Select(x => x.c).ToList();
            // The register's own name where it has one, else the latest name in time order
            // across the moves AND the counts.
            var name = nameOf?.Invoke(number) is { } s && !string.IsNullOrWhiteSpace(s)
                ? s.Trim() : mineHere.Select(m => (m.At, m.StationName)).Concat(theirsHere.Select(c => (c.At, c.StationName)))
                    .MaxBy(x => x.At).StationName;
            all.Add(OfRegister(name, day, number, mineHere, theirsHere) with { CarriesOn = carried.GetValueOrDefault(number, []) });
        }

        // The drawers with no register, reckoned by station name.
        foreach (var group in mineAt.Where(x => x.Register == 0).Select(x => x.m.StationName)
            .Concat(theirsAt.Where(x => x.Register == 0).Select(x => x.c.StationName))
            .GroupBy(n => n.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var at = theirsAt.Where(x => x.Register == 0 && Same(x.c.StationName.Trim(), group.Key))
                .Select(x => x.c).ToList();
            all.Add(Reckon(group.First(), day, register: 0,
                mine: [.. mineAt.Where(x => x.Register == 0 && Same(x.m.StationName.Trim(), group.Key)).Select(x => x.m)],
                opening: DrawerCount.Latest(at, group.Key, day, DrawerCountKind.OpeningFloat),
                closing: DrawerCount.Latest(at, group.Key, day, DrawerCountKind.Closing),
                earlier: []));
        }

        // Numbered drawers are sorted by register. Drawers without a register sort last, then by
        // station name. Drawers with no activity are dropped.
        return [.. all.Where(d => d.HasActivity).OrderBy(d => d.Register == 0 ? int.MaxValue : d.Register)
            .ThenBy(d => d.StationName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Moves every row on a register that was carried on to another drawer onto that drawer.
    /// </summary>
    static (List<CashMove> Moves, List<DrawerCount> Counts) Carry(List<CashMove> moves,
        List<DrawerCount> counts, Func<int, int>? drawerOf)
    {
        if (drawerOf is null) return (moves, counts);
        // Registers of 0 or below are never remapped. A register that drawerOf maps to itself
        // stays as it is. This is a single step, so a chain of carries such as 1 to 2 to 3 moves
        // register 1 only to 2.
        int to(int n) => n <= 0 ? n : drawerOf(n) is var d && d != n ? d : n;
        return ([.. moves.Select(m => to(m.Register) is var r && r != m.Register ? m with { Register = r } : m)],
            [.. counts.Select(c => to(c.Register) is var r && r != c.Register ? c with { Register = r } : c)]);
    }

    static Dictionary<int, IReadOnlyList<int>> CarriedOn(List<CashMove> moves, List<DrawerCount> counts,
        Func<int, int>? drawerOf)
    {
        if (drawerOf is null) return [];
        // The keys are the target registers, and each value lists the registers carried on to it,
        // sorted ascending. For example, if 3 and 1 both map to 5, the result is {5: [1, 3]}.
        // Registers that map to themselves are left out.
        return moves.Select(m => m.Register).Concat(counts.Select(c => c.Register))
            .Where(r => r > 0).Distinct()
            .Select(r => (From: r, To: drawerOf(r)))
            .Where(x => x.To != x.From)
            .GroupBy(x => x.To).ToDictionary(g => g.Key, g => (IReadOnlyList<int>)[.. g.Select(x => x.From).Order()]);
    }

    // Every station name seen on a numbered register, with that register.
    static IEnumerable<(string Name, int Register)> Numbered(List<CashMove> moves, List<DrawerCount> counts) =>
        moves.Where(m => m.Register > 0).Select(m => (m.StationName, m.Register))
            .Concat(counts.Where(c => c.Register > 0).Select(c => (c.StationName, c.Register)));

    static CashDrawer OfRegister(string stationName, DateOnly day, int register, List<CashMove> mine,
        List<DrawerCount> its)
    {
        // The other names this drawer's rows were posted under, in time order.
        var earlier = mine.Select(m => (m.At, m.StationName)).Concat(its.Select(c => (c.At, c.StationName)))
            .Where(x => !Same(x.StationName.Trim(), stationName.Trim())).OrderBy(x => x.At)
            .Select(x => x.StationName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var opening = DrawerCount.LatestOf(its, register, stationName, day, DrawerCountKind.OpeningFloat);
        var closing = DrawerCount.LatestOf(its, register, stationName, day, DrawerCountKind.Closing);
        return Reckon(stationName, day, register, mine, opening, closing, earlier);
    }

    static CashDrawer Reckon(string stationName, DateOnly day, int register, List<CashMove> mine,
        DrawerCount? opening, DrawerCount? closing, IReadOnlyList<string> earlier)
    {
        // Money AFTER the count: everything at or before it is part of what the count saw.
        var firedAfter = closing is null ? new List<CashMove>() : mine.Where(m => m.At > closing.At).ToList();

        // CashIn and PaidOut are both positive totals, taken from the signs of the moves. For
        // example, float 200, moves +50, -30 and a +10 after the count: Expected is 220,
        // ExpectedAtCount is 210, and a count of 205 gives an OverShort of -5, shown as SHORT.
        var drawer = new CashDrawer(stationName, day)
        {
            Register = register > 0 ? register : closing?.Register ?? opening?.Register ?? 0,
            Float = opening,
            Count = closing,
            CashIn = mine.Where(m => m.Amount > 0).Sum(m => m.Amount),
            PaidOut = -mine.Where(m => m.Amount < 0).Sum(m => m.Amount),
            MovesAfterCount = firedAfter.Count,
            CashAfterCount = firedAfter.Sum(m => m.Amount),
        };
        return drawer with { EarlierNames = earlier };
    }

    /// <summary>
    /// Callers trim names before comparing where spacing should not matter; this comparison itself
    /// does not trim.
    /// </summary>
    static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
