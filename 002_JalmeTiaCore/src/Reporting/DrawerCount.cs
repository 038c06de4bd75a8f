using System.Globalization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales; // Money (Round, Format)

namespace JalmeTia.Core.Reporting;

/// <summary>
/// The till that was actually in the drawer at a moment, counted by hand - the one number a
/// cashier reconciles with.
/// <para>
/// Like <see cref="CashMove"/> this stores its own <b>station name</b>.
/// </para>
/// </summary>
/// <param name="Kind">Whether this is the opening float (described as <b>typed</b>) or a later
/// count (described as <b>counted</b>).</param>
/// <param name="Register">
/// The drawer being counted. 0 is the whole till - a station counted as one.
/// </param>
/// <param name="Name">
/// The cashier's name, taken at the time, so a count's history does not change when a name does.
/// </param>
public sealed record DrawerCount(
    Guid Id, int Register, string StationName, DateOnly Day,
    DrawerCountKind Kind, decimal Amount, string? CashierId, string Name, DateTimeOffset At)
{
    /// <summary>
    /// The longest a cashier's name may run on a count line.
    /// </summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// The entry's position in its ledger file, when it came from one. Not serialized, and
    /// no part of equality.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public EntryOrder? Order { get; init; }

    /// <summary>
    /// Equal when every recorded field is equal; <see cref="Order"/> takes no part.
    /// </summary>
    public bool Equals(DrawerCount? other)
        => other is not null
            && Id == other.Id
            && Register == other.Register
            && StationName == other.StationName
            && Day == other.Day
            && Kind == other.Kind
            && Amount == other.Amount
            && CashierId == other.CashierId
            && Name == other.Name
            && At == other.At;

    /// <summary>
    /// The hash uses a subset of the fields Equals compares, so equal records still hash equally;
    /// Order is left out to match Equals.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Id, Register, Day, Kind, Amount, At);

    /// <summary>
    /// The one line a cashier reads: the count, who, when.
    /// </summary>
    /// <example>
    /// <c>counted by &lt;name&gt;, 7:55 AM</c>
    /// </example>
    public string Describe()
    {
        var how = Kind == DrawerCountKind.OpeningFloat ? "typed" : "counted";
        // Invariant culture keeps the AM/PM marker in English; the time is shown in the machine's
        // local zone, not the offset it was stored with.
        return string.Create(CultureInfo.InvariantCulture, $"{how} by {Name}, {At.ToLocalTime():h:mm tt}");
    }

    /// <summary>
    /// Whether this count was taken at the given station (case-insensitive).
    /// </summary>
    public bool Of(string stationName)
        => string.Equals(StationName, stationName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The count in force for a station and day: the latest of its kind that day - a later
    /// count supersedes an earlier one, and the old one stays in the ledger as history.
    /// Latest is by timestamp, with the entry id as the tie-break. The value is
    /// <em>null</em> when the station has none.
    /// </summary>
    public static DrawerCount? Latest(
        IEnumerable<DrawerCount> counts, string stationName,
        DateOnly day, DrawerCountKind kind)
    {
        ArgumentNullException.ThrowIfNull(counts);
        // Ordering by Id after At makes the pick deterministic when two counts share a timestamp,
        // so the same ledger always yields the same count.
        return counts
            .Where(c => c.Kind == kind && c.Day == day && c.Of(stationName))
            .OrderBy(c => c.At)
            .ThenBy(c => c.Id)
            .LastOrDefault();
    }

    /// <summary>
    /// <see cref="Latest"/>, per drawer: for drawer 0 or below the whole-till path, otherwise
    /// the latest count of exactly that drawer. <paramref name="drawerOf"/> maps a count's
    /// register to its drawer and is supplied by the caller so this stays free of the Pos assembly.
    /// </summary>
    public static DrawerCount? LatestOf(
        IEnumerable<DrawerCount> counts, int register, string stationName,
        DateOnly day, DrawerCountKind kind, Func<int, int>? drawerOf = null)
    {
        ArgumentNullException.ThrowIfNull(counts);
        // Register 0 or below means the whole till, matched by station name instead of drawer.
        if (register <= 0)
            return Latest(counts, stationName, day, kind);
        // Unlike the whole-till path, this filter ignores the station name, so a drawer number
        // picks counts from any station. With drawerOf null, a count's own register is taken as
        // its drawer.
        return counts
            .Where(c => (drawerOf?.Invoke(c.Register) ?? c.Register) == register
                && c.Kind == kind && c.Day == day)
            .OrderBy(c => c.At)
            .ThenBy(c => c.Id)
            .LastOrDefault();
    }

    /// <summary>
    /// The closing count in force for this drawer, station and day. For the whole till
    /// (register 0) only counts taken at that same register are considered.
    /// <paramref name="drawerOf"/> is supplied by callers that hold the drawer list, so this
    /// stays free of the Pos assembly.
    /// </summary>
    public static DrawerCount? ClosingOf(
        IEnumerable<DrawerCount> counts, int register, string stationName,
        DateOnly day, Func<int, int>? drawerOf = null)
        => register <= 0
            ? Latest((counts ?? throw new ArgumentNullException(nameof(counts)))
                    .Where(c => c.Register == register),
                stationName, day, DrawerCountKind.Closing)
            : LatestOf(counts, register, stationName, day, DrawerCountKind.Closing, drawerOf);

    /// <summary>
    /// Whether the drawer's OPENING float is still settable for <paramref name="day"/>, given
    /// the Z reports taken so far.
    /// <para>
    /// Returns a refusal for a day still to come, the lock's text for a day whose Z is taken
    /// at this drawer, and <c>null</c> for a day still open. <paramref name="day"/> <b>equal</b>
    /// to <paramref name="today"/> is NOT automatically open - a day whose Z HAS been taken is
    /// locked as well.
    /// </para>
    /// </summary>
    public static string? FloatProblem(
        int register, DateOnly day, DateOnly today, IEnumerable<ZReportTaken> zs)
    {
        ArgumentNullException.ThrowIfNull(zs);
        // A future day is refused before any Z is looked at, so it never reaches the lock text.
        if (day > today) return "That day has not happened yet.";
        // The day's earliest Z at its drawer.
        var taken = zs
            .Where(z => z.Register == register && z.Day == day)
            .OrderBy(z => z.TakenAt)
            .FirstOrDefault();
        // No Z at this drawer for the day leaves the float open, including for today. A Z at
        // another register does not lock this one.
        if (taken is null) return null;
        return taken.Describe()
            + ": the drawer is closed up for that day, so its opening float can no"
            + " longer be typed or changed.";
    }

    /// <summary>
    /// Reads an amount as a cashier types it in dollars - digits, "$", a decimal point and
    /// thousands separators - into the decimal a count stores, or null when it is not one.
    /// How many decimals it may carry is checked by <see cref="AmountProblem"/>.
    /// </summary>
    public static decimal? ParseAmount(string? text)
    {
        // Empty, blank or null input gives null rather than zero, so a missed entry is never
        // recorded as an empty drawer.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Invariant culture fixes "." as the decimal point and "," as the thousands separator
        // whatever the machine's locale, so "1,250.00" reads as 1250. Only a leading "$" is
        // removed, after the outer spaces are trimmed.
        return decimal.TryParse(
            text.Trim().TrimStart('$'),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var amount)
            ? amount
            : null;
    }

    /// <summary>
    /// The one line for a count the cashier typed but the till refused - not an amount,
    /// negative, fractional past a cent, or more than any single drawer holds (see
    /// <see cref="MaxAmount"/>) - or null when the amount is acceptable.
    /// </summary>
    public static string? AmountProblem(string? text)
    {
        var amount = ParseAmount(text);
        if (amount is not { } value)
            return "Type the cash in the drawer, for example 150 or 150.00.";
        if (value < 0)
            return "A drawer cannot hold less than nothing.";
        // A value with more than two decimals changes when rounded to the cent: 150.005 differs
        // from its rounding and is refused, while 150.50 equals it and passes.
        if (value != Money.Round(value))
            return "Type the amount in dollars and cents - two decimals at most.";
        // The limit itself is accepted; only amounts strictly above 100,000 are refused.
        return value > MaxAmount
            ? "That is more than a drawer holds ("
                + Money.Format(MaxAmount) + " at most)."
            : null;
    }

    /// <summary>
    /// The most a single drawer is taken to hold, <b>$100,000</b>; a typed count above it is
    /// refused by <see cref="AmountProblem"/>.
    /// </summary>
    public const decimal MaxAmount = 100_000m;
}
