namespace JalmeTia.Sync;

/// <summary>How waiting for a pull to catch up ended.</summary>
internal enum PullWait
{
    /// <summary>The target was reached.</summary>
    Reached,

    /// <summary>The session ended first — there is nobody left to wait for.</summary>
    EndedShort,

    /// <summary>The time allowed ran out.</summary>
    TimedOut
}
