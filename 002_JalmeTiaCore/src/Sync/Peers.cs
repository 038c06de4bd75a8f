using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Sync;

/// <summary>
/// One register's link to one other, as this register sees it.
///
/// <para>
/// A link that is down is <see cref="Connected"/> false, with <see cref="Since"/> the time it has been so.
/// </para>
///
/// <para>
/// <see cref="CatchingUp"/> is <c>(Have, Holds)</c>: sales and changes already here against what the other holds.
/// </para>
/// </summary>
public sealed record PeerLinkStatus(int Register, string Label, bool Connected, DateTimeOffset Since, string? Address, (long Have, long Holds)? CatchingUp = null, string? Protocol = null, string? LastError = null, string? NotSyncing = null)
{
    /// <summary>
    /// Set when the link works in one direction only; it is then what <see cref="Describe"/> shows.
    /// </summary>
    public string? OneWay { get; init; }

    /// <summary>One line for a window: the state of the link.</summary>
    public string Describe()
    {
        // A one-way message comes before every other state, including catching up.
        if (!string.IsNullOrEmpty(OneWay))
            return OneWay;
        // The count is never negative, so a register that has more than the other shows 0; only a
        // difference of exactly 1 uses the singular.
        if (CatchingUp is { } c)
            return string.Create(CultureInfo.InvariantCulture, $"Catching up… {Math.Max(0L, c.Holds - c.Have):N0} {(c.Holds - c.Have == 1 ? "sale or change" : "sales and changes")}");
        // A reason for not syncing is shown only while the link is connected.
        return Connected
            ? NotSyncing is { Length: > 0 } why ? $"{Label} connected but not syncing: {why}" : ("Connected to " + Label)
            : "Can't reach " + Label + " since " + RegisterRole.Time(Since);
    }

    /// <summary>True when <see cref="OneWay"/> is set.</summary>
    public bool IsProblem => OneWay is { Length: > 0 };
}

/// <summary>The long texts for a link that works in one direction only.</summary>
public static class OneWayLink
{
    /// <summary>
    /// The other register is reached from here, but nothing has connected from it; names the port to let through.
    /// </summary>
    public static string OtherCannotReachThis(string label, int port, TimeSpan forHowLong)
        => $"One-way connection: this register reaches {label}, but {label} can't reach this register (nothing has connected from it in {Seconds(forHowLong)}). "
            + $"What is sold here doesn't reach {label} until it can. Check this computer: Windows Firewall must let the program listen on port {port.ToString(CultureInfo.InvariantCulture)} "
            + $"(the installer's rule), and {label} must have this computer's address (there, Settings > Registers > Alt-A, if the registers don't find each other).";

    /// <summary>
    /// The other register reaches this one, but this one can't reach it; says why, from the last error or the address.
    /// </summary>
    public static string ThisCannotReachOther(string label, int port, TimeSpan forHowLong, string? lastError, string? address = null)
    {
        // A recorded error comes first, then the address, and only then the fallback that no
        // address is known; a trailing full stop is removed so it doesn't clash with the ';' that
        // follows.
        var why = !string.IsNullOrWhiteSpace(lastError)
            ? "last try: " + lastError.TrimEnd('.')
            : !string.IsNullOrWhiteSpace(address) ? "no answer at " + address : "no address for it";
        return $"One-way connection: {label} reaches this register, but this register can't reach {label} ({why}; for {Seconds(forHowLong)}). "
            + $"What {label} sells doesn't reach this register until it can. Check {label}'s computer: Windows Firewall there must let the program listen on port {port.ToString(CultureInfo.InvariantCulture)} "
            + "(the installer's rule), and this register must have its address (Settings > Registers > Alt-A, if the registers don't find each other).";
    }

    private static string Seconds(TimeSpan span)
    {
        // The value is at least 1, so a zero span reads "1 second"; 2 minutes and more is shown in
        // whole minutes, rounded down, so 179 seconds reads "2 minutes".
        var s = (long)Math.Max(1, Math.Round(span.TotalSeconds));
        return s >= 120
            ? string.Create(CultureInfo.InvariantCulture, $"{s / 60} minute{(s / 60 == 1 ? string.Empty : "s")}")
            : string.Create(CultureInfo.InvariantCulture, $"{s} second{(s == 1 ? string.Empty : "s")}");
    }
}

/// <summary>
/// Why a register turned something of this register's away.
/// </summary>
public sealed record PeerRefusal(string Address, int Register, string Why, DateTimeOffset At)
{
    /// <summary>
    /// The kind of refusal, when known, so it travels with the refusal rather than being read back out of
    /// <see cref="Why"/>.
    /// </summary>
    public PeerRefusalReason? Reason { get; init; }
}
