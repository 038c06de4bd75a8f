using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core.Sync;

namespace JalmeTia.Core.Site;

/// <summary>
/// Everything GT's investigation found about a shop, before POS has touched
/// anything: the shop's last backup, the registers GT knows, and the lowest
/// program version GT lets back in.
/// </summary>
public sealed record ShopFacts(
    ShopFactsBackup? Backup,
    IReadOnlyList<ShopFactsRegister> Registers,
    string? MinimumVersion)
{
    /// <summary>The highest number the site holds against this shop.</summary>
    public int HighestNumber => Math.Max(
        Backup?.Register ?? 0,
        Registers.Select(r => r.Number ?? 0).DefaultIfEmpty(0).Max());

    /// <summary>
    /// The ones GT doesn't recognise yet.
    ///
    /// Takes "does this instance know this register" as a closure, so the
    /// answer comes from whoever holds the register history.
    /// </summary>
    public IReadOnlyList<ShopFactsRegister> Strangers(Func<int, bool> knows)
    {
        ArgumentNullException.ThrowIfNull(knows);
        // Registers with no number are left out, because there is nothing to ask the closure
        // about.
        return [.. Registers.Where(r => r.Number is { } n && !knows(n))];
    }

    /// <summary>
    /// True when GT lists numbered registers and this instance knows none of them.
    /// </summary>
    public bool OnlyStrangers(Func<int, bool> knows)
    {
        ArgumentNullException.ThrowIfNull(knows);
        var all = Registers.Where(r => r.Number is not null).ToList();
        // With no numbered registers this is false, not vacuously true. Registers without a number
        // are never counted as strangers.
        return all.Count > 0 && all.All(r => !knows(r.Number!.Value));
    }

    /// <summary>
    /// Registers on a program older than the one the site will allow back in.
    /// </summary>
    public IReadOnlyList<ShopFactsRegister> Behind
    {
        get
        {
            var min = MinimumVersion;
            // Without a minimum version nothing counts as behind.
            if (min is null) return [];

            return [.. Registers.Where(r => r.Version is { } v && Older(v, min))];
        }
    }

    /// <summary>
    /// Everything, spoken.
    /// </summary>
    public IReadOnlyList<string> Lines(DateTimeOffset now)
    {
        var lines = new List<string>();

        foreach (var l in Registers)
        {
            var seen = l.LastSeenAt is { } at ? $"was last seen {Ago(at, now)}" : "has not been seen by GT's site yet";
            var line = $"{l.Label} {seen}.";

            // Uses the same test as Behind, so a register named here as behind always appears in
            // that list too.
            if (l.Version is { } v && MinimumVersion is { } min && Older(v, min))
                line += $" It is on an older program ({v}) and must update to {min} first before it can rejoin.";

            lines.Add(line);
        }

        // The backup line always comes last, after one line per register, even when there are no
        // registers.
        lines.Add(Backup is { } b
            ? $"GT has a backup from {When(b.TakenAt, now)} ({BackupOf(b)})."
            : "GT holds no backup of this shop.");

        return lines;
    }

    /// <summary>The register the backup came from, noting when it isn't paid for
    /// on GT's site any more.</summary>
    private static string BackupOf(ShopFactsBackup b)
    {
        // Reuses the register label so the backup line words the register the same way. A null
        // name is passed as empty so the label falls back to "Register n".
        var label = new ShopFactsRegister(b.Register, b.RegisterName ?? string.Empty, null, null).Label;
        return b.RegisterSeated ? label : label + ", which isn't paid for on GT's site any more";
    }

    /// <summary>"today, 2:41 pm" / "yesterday, 9:05 am" / "3 Jun, 9:05 am", in
    /// the offset of <paramref name="now"/>.</summary>
    public static string When(DateTimeOffset at, DateTimeOffset now)
    {
        var local = at.ToOffset(now.Offset);
        // Counts calendar days in now's offset rather than 24-hour spans, so 11 pm yesterday to 1
        // am today is "yesterday". A future day gives a negative count and falls through to the
        // date form.
        var day = (now.Date - local.Date).Days;

        var date = day switch
        {
            0 => "today",
            1 => "yesterday",
            _ => local.ToString("d MMM", CultureInfo.InvariantCulture),
        };

        return $"{date}, {ShopCoverage.Time(local)}";
    }

    /// <summary>"3 hours ago".</summary>
    public static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        var gap = now - at;

        string Of(int n, string unit) => string.Create(CultureInfo.InvariantCulture, $"{n} {unit}{(n == 1 ? string.Empty : "s")} ago");

        if (gap < TimeSpan.FromMinutes(1)) return "a moment ago";
        if (gap < TimeSpan.FromHours(1)) return Of((int)gap.TotalMinutes, "minute");
        if (gap < TimeSpan.FromDays(1)) return Of((int)gap.TotalHours, "hour");
        // Each step truncates, so 1 hour 59 minutes reads "1 hour ago" and 47 hours reads "1 day
        // ago". A gap in the future is under a minute and reads "a moment ago".
        return Of((int)gap.TotalDays, "day");
    }

    // "2.0.0" vs "1.0.0". Numeric, so "1.0.10" is newer than "1.0.9".
    //
    // No failure mode: a part that cannot be parsed counts as 0.

    public static bool Older(string version, string than) => Compare(version, than) < 0;

    private static int Compare(string a, string b)
    {
        var x = Parts(a);
        var y = Parts(b);

        for (var i = 0; i < Math.Max(x.Count, y.Count); i++)
        {
            // A missing trailing part counts as 0, so "1.2" and "1.2.0" compare equal, while
            // "1.2.1" is newer than "1.2".
            var cmp = (i < x.Count ? x[i] : 0).CompareTo(i < y.Count ? y[i] : 0);
            if (cmp != 0) return cmp;
        }

        return 0;
    }

    /// <summary>
    /// Only the part before the first '-' or '+' is compared, so "1.2.0-beta" equals "1.2.0". A
    /// part that isn't plain digits, such as "x" or "-1", becomes 0.
    /// </summary>
    private static List<int> Parts(string version) =>
        [.. version.Split('-', '+')[0].Split('.').Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)];
}

/// <summary>The shop's last backup, as GT recorded it.</summary>
public sealed record ShopFactsBackup(DateTimeOffset TakenAt, int Register, string RegisterName, bool RegisterSeated);

/// <summary>One of the shop's registers, as GT knows it.</summary>
public sealed record ShopFactsRegister(int? Number, string Name, DateTimeOffset? LastSeenAt, string? Version)
{
    /// <summary>How to say this register, including the name when it has one.</summary>
    public string Label => Number is not { } n
        ? (string.IsNullOrWhiteSpace(Name) ? "A register" : Name)
        :
        string.IsNullOrWhiteSpace(Name) || Name == $"Register {n.ToString(CultureInfo.InvariantCulture)}"
            ? $"Register {n.ToString(CultureInfo.InvariantCulture)}"
            : $"Register {n.ToString(CultureInfo.InvariantCulture)} ({Name})";
}

/// <summary>
/// The registers that were retired on GT's site, and whether instructions go
/// with them.
/// </summary>
public sealed record StartedFresh(IReadOnlyList<ShopFactsRegister> Retired, bool Instructions);
