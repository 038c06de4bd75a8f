namespace JalmeTia.Core.Security;

/// <summary>
/// The terminal lock: the till is locked until it is cleared.
/// </summary>
/// <param name="At">When the lock was put on.</param>
/// <param name="WrongPins">How many wrong PINs put it on.</param>
/// <param name="Within">The time those wrong PINs came within, when known.</param>
public sealed record TerminalLock(DateTimeOffset At, int WrongPins, TimeSpan? Within = null)
{
    /// <summary>"3 wrong PINs within 2 minutes", or just the count when the time is not known.</summary>
    public string Reason => Within is { } w
        ? $"{WrongPins} wrong PINs within {Lockout.Describe(w)}"
        : $"{WrongPins} wrong PINs";
}
