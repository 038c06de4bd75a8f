using JalmeTia.Core.Email;

namespace JalmeTia.Data.Email;

/// Hands one message to one account's mail server.
public interface IMailTransport
{
    /// Connects, authenticates with the account's own password,
    /// sends, and disconnects. The answer says what happened.
    Task<MailSendResult> SendAsync(
        MailAccount account, string password, OutgoingEmail message,
        CancellationToken cancellationToken = default);
}
