namespace JalmeTia.Core;

/// <summary>What the machine said about how its clock is kept in time.</summary>
/// <param name="State">How sure the program can be of its clock.</param>
/// <param name="Detail">The answer in words, shown as it is.</param>
/// <param name="LastSync">When the clock was last set from its source, when that is known.</param>
public sealed record ClockSyncStatus(ClockSyncState State, string Detail, DateTimeOffset? LastSync = null)
{
    /// <summary>
    /// What the owner should be told: the detail when nothing keeps the clock in time or it has
    /// not been set for a long while; null when it syncs, or when the machine could not say.
    /// </summary>
    public string? Warning => State is ClockSyncState.Stale or ClockSyncState.Off ? Detail : null;
}
