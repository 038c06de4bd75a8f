namespace JalmeTia.Core.Email;

/// <summary>One try at sending a letter, as the register that made it recorded it.</summary>
/// <param name="MessageId">The <see cref="OutgoingEmail.Id"/> it was a try at.</param>
/// <param name="Attempt">Which try it was, counted from 1 for the letter.</param>
/// <param name="Outcome">How it ended.</param>
/// <param name="At">When it was made.</param>
/// <param name="Register">The register that made it.</param>
/// <param name="Detail">What happened, in words.</param>
public sealed record EmailAttempt(Guid MessageId, int Attempt, EmailAttemptOutcome Outcome,
    DateTimeOffset At, int Register, string Detail)
{
    /// <summary>
    /// <see cref="Outbox.SealOf"/> of the password the try was made with, so a refusal is tied to it.
    /// </summary>
    public string? PasswordSeal { get; init; }
}
