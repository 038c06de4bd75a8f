namespace JalmeTia.Data.Backup;

/// <summary>
///   One destination's answer to "can you hold her copies", in the words it would
///   say to her.
/// </summary>
/// <param name="Name">Which destination, named the way the settings name it.</param>
/// <param name="At">When it answered, read from THIS computer's clock.</param>
/// <param name="Ok">Whether it answered yes.</param>
/// <param name="Message">What it said, whether it was yes or no.</param>
public sealed record DestinationOutcome(string Name, DateTimeOffset At, bool Ok, string Message);

/// <summary>
///   What one go at backing up managed across the destinations that were on.
/// </summary>
/// <remarks>
///   Outcomes are NOT sorted here; they read back in the order they were given.
/// </remarks>
/// <param name="At">When the go finished, read from this computer's clock.</param>
/// <param name="Outcomes">One per destination that was on, empty when none was.</param>
public sealed record BackupRun(DateTimeOffset At, IReadOnlyList<DestinationOutcome> Outcomes)
{
    /// <summary>True when there were destinations and every one of them kept a copy.</summary>
    /// <remarks>
    ///   An empty run is not "all OK". "None is turned on" is not the same as
    ///   "every copy is kept".
    /// </remarks>
    public bool AllOk => Outcomes.Count > 0 && Outcomes.All(o => o.Ok);

    /// <summary>
    ///   Every destination's own answer in one line, for a button that would
    ///   otherwise say "failed" three destinations over.
    /// </summary>
    public string Describe()
        => Outcomes.Count == 0
            ? "no destination is turned on"
            : string.Join("; ", Outcomes.Select(o => $"{o.Name}: {o.Message}"));
}
