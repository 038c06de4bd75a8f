namespace JalmeTia.Data.Backup;

/// <summary>
///   A place that keeps backups could not do what was asked, in words to show her.
/// </summary>
public sealed class BackupDestinationException(string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>The place was never reached: no network, or nothing answered.</summary>
    public bool Unreachable { get; init; }

    /// <summary>Trying again later may work; false when somebody has to look at it first.</summary>
    public bool Retryable { get; init; }

    /// <summary>The place answered, and what it said was no.</summary>
    public bool Answered { get; init; }

    /// <summary>GT's server already holds tonight's copy from this register.</summary>
    public bool AlreadyHasTonights { get; init; }

    /// <summary>When the server takes the next copy, when it said so.</summary>
    public DateTimeOffset? RetryAfter { get; init; }
}
