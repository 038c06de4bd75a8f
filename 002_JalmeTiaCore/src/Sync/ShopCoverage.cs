/*
 * Summarizes how well this register covers the other registers in the shop and turns that into
 * readable lines. Each other register's progress (the point it is included up to, and when it was
 * last heard from) is judged against the Now stored in the record, so every line and check in one
 * instance uses the same clock. Version mismatches and unreadable entries appear as update
 * notices. MissingFor lists what could still be absent for a given day.
 */
using System.Globalization;

namespace JalmeTia.Core.Sync;

public sealed record ShopCoverage(
    IReadOnlyList<RegisterProgress> Others,
    long UnreadEntries,
    DateTimeOffset Now,
    bool Simulated = false)
{
    /// <summary>
    /// A register is quiet only once more than five minutes have passed since it was last heard
    /// from. Exactly five minutes still counts as heard.
    /// </summary>
    public static readonly TimeSpan QuietAfter = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan Margin = TimeSpan.FromHours(1);

    public IReadOnlyList<int> NewerRegisters { get; init; } = [];

    public IReadOnlyList<int> OlderRegisters { get; init; } = [];

    // A line, not a policy: whoever reads this decides what to do.
    public string? UpdateNeeded => NewerRegisters.Count == 0
        ? UnreadEntries > 0
            ? "Update needed: this register has sales and changes from a newer version of the program."
            : null
        : $"Update needed: {Names(NewerRegisters)} {(NewerRegisters.Count == 1 ? "is" : "are")} running a newer version.";

    /// <summary>
    /// Null when no register is older. For [3] this gives "Register 3 is running an older version:
    /// update it."
    /// </summary>
    public string? OtherNeedsUpdate => OlderRegisters.Count == 0 ? null
        : $"{Names(OlderRegisters)} {(OlderRegisters.Count == 1 ? "is" : "are")} running an older version: update {(OlderRegisters.Count == 1 ? "it" : "them")}.";

    /// <summary>
    /// Sorts ascending and joins every name with " and ", so [5, 2] becomes "Register 2 and
    /// Register 5".
    /// </summary>
    private static string Names(IReadOnlyList<int> registers) =>
        string.Join(" and ", registers.Order().Select(r => "Register " + r.ToString(CultureInfo.InvariantCulture)));

    public static ShopCoverage ThisRegisterOnly(DateTimeOffset now) => new([], 0, now);

    /// <summary>
    /// True exactly when Lines returns at least one line, because UpdateNeeded is non-null whenever
    /// there are newer registers or unread entries.
    /// </summary>
    public bool HasLines => Others.Count > 0 || UnreadEntries > 0 ||
        NewerRegisters.Count > 0;

    /// <summary>
    /// Coverage is incomplete when any other register has sent nothing yet or has gone quiet, even
    /// if what it sent is recent.
    /// </summary>
    public bool Incomplete => UnreadEntries > 0 || NewerRegisters.Count > 0 ||
        Others.Any(r => r.Through is not { } through || Quiet(r));

    public bool Quiet(RegisterProgress register)
    {
        ArgumentNullException.ThrowIfNull(register);
        // A register that was never heard from counts as quiet.
        return register.LastHeard is not { } heard || Now - heard > QuietAfter;
    }

    public IReadOnlyList<string> Lines()
    {
        var mode = Simulated ? " (simulated)" : string.Empty;
        var lines = new List<string>();
        foreach (var other in Others.OrderBy(o => o.Register))
        {
            var reg = "Register " + other.Register.ToString(CultureInfo.InvariantCulture);
            var quiet = reg + (other.LastHeard is { } heard
                ? " not heard from since " + When(heard)
                : " not heard from since this register started");
            var isQuiet = Quiet(other);
            lines.Add(other.Through is { } through
                ? (isQuiet ? $"{quiet}; includes it up to {When(through)}{mode}."
                    : $"Includes {reg} up to {When(through)}{mode}.")
                : (isQuiet ? $"{quiet}; nothing received from it yet{mode}."
                    : $"Nothing received from {reg} yet{mode}."));
        }

        // Here UpdateNeeded is never null, so its text leads the count. With no newer registers
        // and 1 unread entry, the count reads "1 sale or change is not counted here".
        if (UnreadEntries > 0)
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{UpdateNeeded} {UnreadEntries} {(UnreadEntries == 1 ? "sale or change is" : "sales and changes are")} not counted here."));
        else if (UpdateNeeded is { } needed)
            lines.Add(needed);

        return lines;
    }

    // What is missing on `this` register, from a day through which there is
    // everything of it.
    public IReadOnlyList<string> MissingFor(DateOnly lastDay, string what,
        TimeSpan? margin = null)
    {
        ArgumentNullException.ThrowIfNull(what);
        // With lastDay 3 Mar and the default one-hour margin, the cutoff is 4 Mar 01:00. That is
        // compared with the offset's own clock time, not UTC.
        var cutoff = lastDay.AddDays(1).ToDateTime(TimeOnly.MinValue) + (margin ?? Margin);
        var missing = new List<string>();
        foreach (var other in Others.OrderBy(o => o.Register))
        {
            // A register included up to the cutoff or later is treated as complete for that day,
            // and nothing is listed for it.
            if (other.Through is { } through && through.DateTime >= cutoff) continue;
            var reg = "Register " + other.Register.ToString(CultureInfo.InvariantCulture);
            var upTo = other.Through is { } t
                ? "this register has its sales and changes up to " + When(t)
                : "nothing has been received from it";
            var quiet = other.LastHeard is { } heard
                ? "last heard from " + When(heard)
                : "not heard from since this register started";
            missing.Add($"{reg} may have sales from {what} this register hasn't received yet: {upTo}, and it was {quiet}.");
        }

        if (UnreadEntries > 0)
            missing.Add(string.Create(CultureInfo.InvariantCulture, $"This register has {UnreadEntries} {(UnreadEntries == 1 ? "sale or change" : "sales and changes")} from a newer version of the program that it cannot read: they could be sales of {what}. Update this register first."));

        return missing;
    }

    private string When(DateTimeOffset at) => When(at, Now);

    /// <summary>
    /// The date prefix appears only when the date in the value's own offset differs from Now's
    /// date.
    /// </summary>
    public static string When(DateTimeOffset at, DateTimeOffset now) => at.Date == now.Date
        ? Time(at)
        : at.ToString("d MMM", CultureInfo.InvariantCulture) + ", " + Time(at);

    /// <summary>
    /// "h" is a 12-hour hour, so 13:05 becomes "1:05 PM" and 0:30 becomes "12:30 AM".
    /// </summary>
    public static string Time(DateTimeOffset at) => at.ToString("h:mm", CultureInfo.InvariantCulture)
        + (at.Hour < 12 ? " AM" : " PM");
}
