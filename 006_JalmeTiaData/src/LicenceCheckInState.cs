using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// What this machine knows about its own check-ins, read out as a whole by the licence screen.
/// <see cref="LastSuccess"/> is the record's own date, and <see cref="ClockOff"/> is only how far the
/// clock was off.
/// </summary>
public sealed record LicenceCheckInState(
    DateTimeOffset? LastTry,
    DateTimeOffset? LastSuccess,
    LicenceCheckInKind? LastKind,
    string? LastAnswer,
    TimeSpan? ClockOff,
    DateTimeOffset? NextTry,
    SiteFailureKind? Failure = null)
{
    /// <summary>Nothing recorded at all: no check-in has happened.</summary>
    public static LicenceCheckInState None { get; } = new(null, null, null, null, null, null);
}
