namespace JalmeTia.Data.Backup.Cloud;

/// <summary>A device-flow start: the code a person enters, where to enter it,
/// and how long both last.</summary>
/// <param name="UserCode">What the person sees and types, against the
/// verification link.</param>
/// <param name="VerificationUri">Where to sign in from any device.</param>
/// <param name="Code">The secret the app echoes back to Google - shown nowhere.</param>
/// <param name="Interval">How often waiting for the person is allowed, least.</param>
/// <param name="ExpiresAt">When the code itself stops being usable.</param>
public sealed record DeviceCode(
    string UserCode,
    Uri VerificationUri,
    string Code,
    TimeSpan Interval,
    DateTimeOffset ExpiresAt);
