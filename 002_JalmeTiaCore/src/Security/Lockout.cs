using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Security;

/// <summary>
/// A name's failed sign-ins in a row and when the last one was.
/// </summary>
/// <remarks>Three free tries, then a pause that doubles every two misses up to
/// <see cref="Lockout.MaxWait"/>, and stays there.</remarks>
public sealed record LockoutState(int Failures, DateTimeOffset? LastFailure)
{
    /// <summary>A name nobody has missed.</summary>
    public static LockoutState Clear { get; } = new(0, null);
}

public static class Lockout
{
    /// <summary>The tries a person gets before the first wait - three misses free of a pause.</summary>
    public const int FreeTries = 3;

    /// <summary>After the free tries, a wait that starts at <see cref="FirstWait"/> and doubles
    /// every <see cref="TierEvery"/> misses until <see cref="LastTierAt"/> misses; from there it
    /// stays at <see cref="MaxWait"/>.</summary>
    public static TimeSpan FirstWait { get; } = TimeSpan.FromSeconds(15);
    public const int TierEvery = 2;
    public const int LastTierAt = 15;
    /// <summary>
    /// Set from WaitAfter itself, so MaxWait always matches the last tier whatever the constants
    /// are.
    /// </summary>
    public static TimeSpan MaxWait { get; } = WaitAfter(LastTierAt);

    /// <summary>The misses that lock a register when the shop has set no usable number; a
    /// setting may be 0 to <see cref="MaxLockAfter"/>.</summary>
    public const int DefaultLockAfter   = 10;
    public const int MaxLockAfter       = 20;

    /// <summary>The limit a sign-in is counted against: the shop's number, or
    /// <see cref="DefaultLockAfter"/> when it is out of range.</summary>
    public static int LockAfter(int setting)
        => setting is < 0 or > MaxLockAfter ? DefaultLockAfter : setting;

    /// <summary>The sign-in failures the program counts against a shop - only the ones
    /// <b>within the last hour</b>, so a shop left alone for a week does not arrive locked.</summary>
    public static TimeSpan SignInBudgetWindow { get; } = TimeSpan.FromMinutes(60);

    public static IReadOnlyList<DateTimeOffset> InBudgetWindow(IEnumerable<DateTimeOffset> failures, DateTimeOffset now)
        => (failures ?? []).Where(t => now - t < SignInBudgetWindow).ToArray();

    /// <summary>The wait after this many misses in a row - nothing under <see cref="FreeTries"/>.
    /// The doubling stops at <see cref="LastTierAt"/>.</summary>
    public static TimeSpan WaitAfter(int failures)
    {
        if (failures < FreeTries) { return TimeSpan.Zero; }
        // Integer division gives two misses per tier: 3 and 4 misses wait 15 s, 5 and 6 wait 30 s,
        // and 15 or more wait 15 s × 2^6 = 16 minutes.
        var period = (Math.Min(failures, LastTierAt) - FreeTries) / TierEvery;
        return FirstWait * (1 << period);
    }

    /// <summary>How much of the wait is left. Zero once it has run out and on a name that has not
    /// missed; the whole wait when the clock reads earlier than the last miss.</summary>
    public static TimeSpan Remaining(LockoutState state, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        var wait = WaitAfter(state.Failures);
        if (wait == TimeSpan.Zero || state.LastFailure is not { } since) { return TimeSpan.Zero; }
        // A clock set back before the last miss would otherwise make the wait look longer than it
        // is; the full wait is returned instead.
        if (now < since) { return wait; }
        var left = since + wait - now;
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>The tries left before the first wait.</summary>
    public static int TriesLeft(LockoutState state)
        => Math.Max(0, FreeTries - (state?.Failures ?? 0));

    /// <summary>A wait in words - minutes and seconds, rounded up to a whole second.</summary>
    public static string Describe(TimeSpan wait)
    {
        static string Unit(int n, string unit)
             // The count and the unit stated together - a lone "1" says nothing about what is left.
             => string.Create(CultureInfo.InvariantCulture, $"{n} {unit}{(n == 1 ? "" : "s")}");
        // Rounding up means 0.2 s reads "1 second", and 90.5 s reads "1 minute 31 seconds".
        var seconds = (int)Math.Ceiling(wait.TotalSeconds);
        var minutes = seconds / 60;
        seconds %= 60;
        return minutes == 0
            ? Unit(seconds, "second")
            : seconds == 0 ? Unit(minutes, "minute") : Unit(minutes, "minute") + " " + Unit(seconds, "second");
    }
}
