using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Sync;

/// <summary>
/// One person finishing one thing at one register, recorded at that register.
/// <see cref="Order"/> is the order the entry was applied in, when it is known.
/// </summary>
public sealed record JobClaim(Guid Id, string Key, int Register,
    string StationName, DateTimeOffset At)
{
    /// <summary>
    /// Null when the apply order is not known. It is init-only so the claim can be built first and
    /// ordered later.
    /// </summary>
    public EntryOrder? Order { get; init; }
}

/// <summary>
/// One key marked by more than one register while they could not meet.
/// <see cref="First"/> is the entry kept; <see cref="Others"/> are the rest.
/// </summary>
public sealed record DuplicateJobClaim(string Key, JobClaim First,
    IReadOnlyList<JobClaim> Others)
{
    /// <summary>
    /// One sentence naming every register that ran the key, so the screens that
    /// show it say the same thing.
    /// </summary>
    public string Describe() =>
        Key + " ran more than once while the registers were apart: "
        + string.Join(" and ", new[] { First }.Concat(Others)
            .Select(c => c.StationName + " (" + RegisterRole.Time(c.At)
                            + ", " + c.At.ToString("d MMM", CultureInfo.InvariantCulture) + ")"))
        + ". Check what it did twice.";
}
