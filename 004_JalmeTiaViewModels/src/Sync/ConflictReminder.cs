using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// When the app stops the operator to put a conflict in front of their eyes.
///
/// Sync finds the same open conflicts on every pass for as long as they are unanswered. This asks about
/// them once, and again only when the set changes or <see cref="AskAgainAfter"/> has passed since they
/// were put off.
/// </summary>
public sealed class ConflictReminder
{
    /// <summary>How long a dismissed conflict stays dismissed: half an hour.</summary>
    public static readonly TimeSpan AskAgainAfter = TimeSpan.FromMinutes(30);

    /// <summary>Which conflicts were on screen at <see cref="PutOff"/>, and when.</summary>
    private HashSet<(string Key, decimal Weight)>? _putOff;
    private DateTimeOffset _at;

    /// <summary>Whether <paramref name="open"/> is reason to stop the operator. A conflict counts by its
    /// key together with its weight.</summary>
    public bool ShouldAsk(IReadOnlyList<SyncConflict> open, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(open);
        // Any one of three things asks again: nothing was put off yet, half an hour has passed
        // (putting off at 10:00 asks again at 10:30), or a conflict whose key and weight are not
        // in the remembered set. A conflict that merely goes away never asks again.
        return open.Count > 0 && (_putOff is null || now - _at >= AskAgainAfter || open.Any(c => !_putOff.Contains((c.Key, c.Weight))));
    }

    /// <summary>Remember which are open, so the next pass does not ask about the same ones — and so a new
    /// one brings it back at once.</summary>
    public void PutOff(IReadOnlyList<SyncConflict> open, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(open);
        // The remembered set is replaced, not merged, so only what was on screen at the latest
        // put-off counts as answered.
        _putOff = [.. open.Select(c => (c.Key, c.Weight))];
        _at = now;
    }
}
