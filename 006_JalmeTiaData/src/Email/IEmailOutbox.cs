using JalmeTia.Core.Email;

namespace JalmeTia.Data.Email;

/// The send-when-you-can queue: messages worth sending later, and a
/// record of every attempt.
public interface IEmailOutbox
{
    void Queue(OutgoingEmail message);

    IReadOnlyList<OutgoingEmail> Messages();

    IReadOnlyList<EmailAttempt> Attempts();

    /// <summary>
    /// Each attempt is recorded apart from the queue, so messages and attempts are read back
    /// separately.
    /// </summary>
    void Record(EmailAttempt attempt);
}
