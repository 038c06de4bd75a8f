namespace JalmeTia.Core;

/// <summary>How sure the program is that its own clock is telling the truth. The shell asks the
/// operating system whether the clock syncs to anything, and shows the answer.</summary>
public enum ClockSyncState
{
    /// <summary>Sync is on and the clock was set recently.</summary>
    Synchronising,

    /// <summary>Sync is on, but the clock has not been set for a long while.</summary>
    Stale,

    /// <summary>Nothing keeps the clock in time.</summary>
    Off,

    /// <summary>The answer could not be found out.</summary>
    Unknown,
}

/// <summary>Where "now" comes from in this codebase.</summary>
public interface IClock
{
    /// <summary>
    /// Read this rather than the system clock so that tests and time checks all see one shared
    /// "now".
    /// </summary>
    DateTimeOffset Now { get; }
}

/// <summary>Asks the machine how its clock is kept in time.</summary>
public interface IClockSyncCheck
{
    /// <summary>
    /// The answer is one of the ClockSyncState values; Unknown is the result when the machine
    /// cannot be asked.
    /// </summary>
    ClockSyncStatus Check();
}
