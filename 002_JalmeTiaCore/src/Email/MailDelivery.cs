namespace JalmeTia.Core.Email;

/// <summary>Where a letter in the outbox stands.</summary>
public enum OutboxState
{
    /// <summary>Not tried yet.</summary>
    Waiting,

    /// <summary>Being tried right now, or stopped part way through a try that never reported back.</summary>
    Sending,

    /// <summary>
    /// Sent means the letter went, and it is not tried again.
    /// </summary>
    Sent,

    /// <summary>Given up.</summary>
    Failed,

    /// <summary>Tried, but whether it went is not known.</summary>
    Unknown
}

/// <summary>How one try at sending ended.</summary>
public enum EmailAttemptOutcome
{
    /// <summary>
    /// NotSentTryAgain may be retried, while NotSent should not be; Unknown leaves the letter's
    /// fate open.
    /// </summary>
    Sent,
    NotSentTryAgain,
    NotSent,
    Unknown,
    /// <summary>
    /// The server refused the sign-in, or the stored password could not be unsealed.
    /// </summary>
    SignInRefused,
    PasswordUnreadable
}

/// <summary>How the connection to the mail server is secured.</summary>
public enum MailSecurity
{
    /// <summary>
    /// StartTls upgrades a plain connection, while Tls is secured from the first byte.
    /// </summary>
    StartTls,
    Tls
}

/// <summary>
/// Which kind of server the mail settings are for.
/// </summary>
public enum MailServerKind
{
    Gmail,
    Smtp
}
