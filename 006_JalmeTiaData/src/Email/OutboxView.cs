using System.Globalization;

using JalmeTia.Core.Email;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Email;

/// <summary>
/// The outbox as the settings page reads it: every message the store holds,
/// each stood at what has become of it.
/// </summary>
public static class OutboxView
{
    /// <summary>The outbox, newest first; one row a message, stood where it stands.</summary>
    public static IReadOnlyList<OutboxItem> Items(IEmailOutbox outbox, IJobClaimRepository claims, DateTimeOffset now)
    {
        // Both stores are read once up front, so every row is built from the same snapshot.
        ArgumentNullException.ThrowIfNull(outbox);
        ArgumentNullException.ThrowIfNull(claims);

        IReadOnlyList<EmailAttempt> attempts = outbox.Attempts();
        Dictionary<Guid, Dictionary<int, DateTimeOffset>> tries = Claimed(claims);

        List<OutboxItem> items = new();
        items.AddRange(outbox.Messages().OrderByDescending(m => m.QueuedAt)
            .Select(m => Outbox.Of(m, attempts, tries.GetValueOrDefault(m.Id) ?? new Dictionary<int, DateTimeOffset>(), now)));
        return items;
    }

    /// <summary>
    /// Which tries the queue has under way, and when each began: the claim keys
    /// "email:{message}:{try}" name it. The earliest claim of a try is its start.
    /// </summary>
    public static Dictionary<Guid, Dictionary<int, DateTimeOffset>> Claimed(IJobClaimRepository claims)
    {
        ArgumentNullException.ThrowIfNull(claims);

        Dictionary<Guid, Dictionary<int, DateTimeOffset>> tries = new();
        foreach (JobClaim claim in claims.All())
        {
            // Claims for other jobs share the store; only keys of exactly three colon-separated
            // parts starting with "email" are kept.
            string[] parts = claim.Key.Split(':');
            if (parts is not ["email", string whose, string which])
            {
                continue;
            }

            // "N" expects 32 hex digits with no hyphens. NumberStyles.None rejects signs and
            // spaces, so keys like "-1" or " 2" are skipped rather than misread.
            if (!Guid.TryParseExact(whose, "N", out Guid message) ||
                !int.TryParse(which, NumberStyles.None, CultureInfo.InvariantCulture, out int attempt))
            {
                continue;
            }

            Dictionary<int, DateTimeOffset> own = tries.TryGetValue(message, out Dictionary<int, DateTimeOffset>? made)
                ? made
                : tries[message] = new Dictionary<int, DateTimeOffset>();

            // With several claims for one try, the earliest wins. For example, claims at 10:05 and
            // 10:02 give a start of 10:02, whatever order they are listed in.
            if (!own.TryGetValue(attempt, out DateTimeOffset at) || claim.At < at)
            {
                own[attempt] = claim.At;
            }
        }

        return tries;
    }
}
