namespace JalmeTia.Core.Security;

/// <summary>
/// Result of testing a keypad entry against the operators on record — see
/// CredentialCoordinator.CheckPin. One type for the whole sweep because the lock screen reacts to one
/// outcome at a time ("does it open?"); Who is only meaningful when Correct.
/// </summary>
public sealed record PinCheck(PinCheckOutcome Outcome, string Message, Operator? Who = null)
{
    /// <summary>
    /// Who is only meaningful when this is true; other outcomes may leave it null.
    /// </summary>
    public bool IsCorrect => Outcome == PinCheckOutcome.Correct;
}
