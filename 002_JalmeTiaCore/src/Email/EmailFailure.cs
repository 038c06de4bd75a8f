namespace JalmeTia.Core.Email;

/// <summary>What the outbox says about a try that did not send a letter.</summary>
public static class EmailFailure
{
    /// <summary>
    /// The try's own words when it recorded some, else what its outcome means.
    /// </summary>
    public static string Words(EmailAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        if (!string.IsNullOrWhiteSpace(attempt.Detail))
            return attempt.Detail.Trim();
        return attempt.Outcome switch
        {
            EmailAttemptOutcome.Sent => "sent",
            EmailAttemptOutcome.NotSentTryAgain => "the mail server could not be reached",
            EmailAttemptOutcome.NotSent => "the mail server refused it",
            EmailAttemptOutcome.SignInRefused => "the mail server refused the sign-in",
            EmailAttemptOutcome.PasswordUnreadable => "the saved password cannot be opened on this register",
            _ => "the connection broke while it was being handed over",
        };
    }
}
