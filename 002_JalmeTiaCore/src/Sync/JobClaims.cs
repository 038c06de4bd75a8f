using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Sync;

/// <summary>What is held: a claim while its job might still be running, and nothing once it is not.</summary>
public static class JobClaims
{
    /// <summary>Whether the job is held by any register right now.</summary>
    public static bool Held(IEnumerable<JobClaim> claims, string key)
    {
        // Null claims throw; a null key matches no claim, so nothing is held for it.
        ArgumentNullException.ThrowIfNull(claims);
        return claims.Any(c => string.Equals(c.Key, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// More than one claim for a key: each key's distinct claims in order, the first one and the ones beside it,
    /// sorted by key.
    /// </summary>
    public static IReadOnlyList<DuplicateJobClaim> Duplicates(IEnumerable<JobClaim> claims)
    {
        ArgumentNullException.ThrowIfNull(claims);

        var found = new List<DuplicateJobClaim>();
        // Claims with the same Id count once, so one claim seen twice is not a duplicate; the
        // earliest by Order, then Id, is kept as the first.
        found.AddRange(claims
            .GroupBy(c => c.Key, StringComparer.Ordinal)
            .Select(g => g.DistinctBy(c => c.Id).OrderBy(c => c.Order).ThenBy(c => c.Id).ToList())
            .Where(g => g.Count > 1)
            .Select(g =>
            {
                var here = g[0];
                var beside = new List<JobClaim>();
                beside.AddRange(g.Skip(1));
                return new DuplicateJobClaim(here.Key, here, beside);
            })
            .OrderBy(d => d.Key, StringComparer.Ordinal));

        return found;
    }

    /// <summary>
    /// The earliest period a key names, from its scope, or none when it names no period ('report-email:money',
    /// 'key-roll:id'), for which every claim counts.
    /// </summary>
    public static DateOnly? PeriodStart(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // The part before the first colon is the job kind, so the date is looked for only in the
        // scopes after it; 'report-email:3:2026-09' skips the '3' and starts on 1 September 2026.
        foreach (var scope in key.Split(':').Skip(1))
        {
            // The full date is tried before the month, because 'yyyy-MM' does not match
            // '2026-10-03'; a month scope gives its first day.
            if (DateOnly.TryParseExact(scope, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return day;
            if (DateOnly.TryParseExact(scope, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
                return month;
        }
        return null;
    }

    /// <summary>
    /// Whether a claim was made for the period asked about, from what the key says rather than the day it was claimed:
    /// one made since that period began is still standing.
    /// </summary>
    public static bool MadeInPeriod(string key, DateOnly madeOn)
    {
        var start = PeriodStart(key);
        // With no period in the key every claim is standing; otherwise a claim made on 2026-09-30
        // for 'statements:2026-10' is not.
        return start is not { } s || madeOn >= s;
    }

    /// <summary>Why a key is wrong, or null when it is right. A key is the job and what it is for, as 'kind:what'.</summary>
    public static string? KeyProblem(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "A job key is needed.";
        if (key.Any(char.IsWhiteSpace))
            return "A job key has no spaces.";
        // Only the first colon is checked, so 'report-email:3:2026-09' passes, while ':x' and
        // 'backup:' fail because one side is empty.
        var colon = key.IndexOf(':', StringComparison.Ordinal);
        return colon > 0 && colon < key.Length - 1
            ? null
            : "A job key is the job and what it is for, as kind:what (backup:2026-10-03).";
    }
}
