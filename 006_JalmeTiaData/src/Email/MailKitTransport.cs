using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

using JalmeTia.Core.Email;

using MailKit.Net.Smtp;
using MailKit;

namespace JalmeTia.Data.Email;

/// <summary>
/// Reason is a short fixed code the office can sort on. Only a Sent result leaves it null.
/// </summary>
public sealed record MailSendResult(EmailAttemptOutcome Outcome, string Detail, string? Reason = null);

/// <summary>
/// Sends a message by the SMTP protocol, through MailKit.
///
///   - It REQUIRES an encrypted connection and VERIFIES the server's
///     certificate.
///   - It TELLS A REJECTION FROM AN OUTAGE. A 5xx reply means the message or
///     the sign-in is wrong and trying again won't help; a network failure or a
///     4xx reply means now isn't the time. The attempt records which, because
///     the office can act on one of those and has to wait out the other.
/// </summary>
public sealed class MailKitTransport : IMailTransport
{
    private readonly int _timeoutMs;
    private RemoteCertificateValidationCallback? _validate;

    public MailKitTransport(RemoteCertificateValidationCallback? validate = null, TimeSpan? timeout = null)
    {
        _validate = validate;
        // Stored in milliseconds because SmtpClient.Timeout takes an int. With no timeout given,
        // this is 120000.
        _timeoutMs = (int)(timeout ?? TimeSpan.FromMinutes(2)).TotalMilliseconds;
    }

    public async Task<MailSendResult> SendAsync(MailAccount account, string password, OutgoingEmail message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(message);

        using MimeKit.MimeMessage mime = Mime(account, message);
        using MailKit.Net.Smtp.SmtpClient client = new();
        client.Timeout = _timeoutMs;

        // MailKit's default certificate check stays in force unless a callback is supplied.
        if (_validate is not null)
        {
            client.ServerCertificateValidationCallback = _validate;
        }

        MailSendResult result;
        try
        {
            // Tls means TLS from the first byte. Otherwise StartTls is demanded, and a server
            // without it raises NotSupportedException instead of falling back to plain text.
            await client.ConnectAsync(account.ServerHost, account.Port, account.Security is MailSecurity.Tls
                ? MailKit.Security.SecureSocketOptions.SslOnConnect
                : MailKit.Security.SecureSocketOptions.StartTls, cancellationToken).ConfigureAwait(false);
        }
        catch (MailKit.Security.SslHandshakeException ssl)
        {
            // The connection won't be secured - the certificate is untrusted, or
            // the port doesn't offer encryption. The password never left.
            return new MailSendResult(EmailAttemptOutcome.NotSent, $"the connection to {account.ServerHost} could not be made secure (its certificate is not trusted, or it does not offer encryption on port {account.Port}): {ssl.Message}", "not-secure");
        }
        catch (NotSupportedException ns)
        {
            return new MailSendResult(EmailAttemptOutcome.NotSent, $"{account.ServerHost} does not offer an encrypted connection on port {account.Port}: {ns.Message}", "not-secure");
        }
        catch (Exception ex) when (ex is SocketException or IOException or SmtpProtocolException or SmtpCommandException or TimeoutException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new MailSendResult(EmailAttemptOutcome.NotSentTryAgain, $"{account.ServerHost} could not be reached ({ex.Message})", "unreachable");
        }

        try
        {
            await client.AuthenticateAsync(account.SignInName, password, cancellationToken).ConfigureAwait(false);
        }
        catch (MailKit.Security.AuthenticationException rejected)
        {
            // A refused password is SignInRefused, since retrying the same one will not help. Gmail
            // gets its own reason because it needs an app password.
            return account.Kind == MailServerKind.Gmail
                ? new(EmailAttemptOutcome.SignInRefused, $"Gmail refused the sign-in for {account.SignInName}: use an app password Google made for this program, not the account's own password ({rejected.Message})", "app-password-needed")
                : new(EmailAttemptOutcome.SignInRefused, $"{account.ServerHost} refused the sign-in for {account.SignInName}: check the user name and password ({rejected.Message})", "sign-in-refused");
        }
        catch (SmtpCommandException refused)
        {
            // 4xx is temporary and 5xx is final. For example, 454 becomes NotSentTryAgain and 535
            // becomes SignInRefused.
            bool temporary = (int)refused.StatusCode < 500;
            return new(
                temporary ? EmailAttemptOutcome.NotSentTryAgain : EmailAttemptOutcome.SignInRefused,
                string.Create(CultureInfo.InvariantCulture, $"{account.ServerHost} turned the sign-in away ({(int)refused.StatusCode} {refused.Message})"),
                temporary ? "sign-in-not-now" : account.Kind == MailServerKind.Gmail ? "app-password-needed" : "sign-in-refused");
        }
        catch (Exception ex) when (ex is IOException or SmtpProtocolException or TimeoutException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new(EmailAttemptOutcome.NotSentTryAgain, $"the connection to {account.ServerHost} broke before the message was offered ({ex.Message})", "connection-broke");
        }

        try
        {
            // Once the message is being handed over, any failure other than the three named
            // refusals is Unknown, even a caller's cancel, because the server may already hold
            // the message.
            await client.SendAsync(mime, cancellationToken).ConfigureAwait(false);
            result = new(EmailAttemptOutcome.Sent, $"accepted by {account.ServerHost}");
        }
        catch (SmtpCommandException refused) when (refused.ErrorCode is SmtpErrorCode.MessageNotAccepted or SmtpErrorCode.SenderNotAccepted or SmtpErrorCode.RecipientNotAccepted)
        {
            // The server read it and refused this message - a bad address, or the
            // provider won't take mail from that sender. Trying again won't help.
            (string who, string why) = refused.ErrorCode switch
            {
                SmtpErrorCode.SenderNotAccepted => ($"the sender {account.FromAddress}", "sender-refused"),
                SmtpErrorCode.RecipientNotAccepted => ($"the address {message.To}", "address-refused"),
                _ => ("the message", "message-refused"),
            };

            // The numeric status is formatted invariantly so the recorded detail reads the same on
            // every machine.
            result = new(EmailAttemptOutcome.NotSent, string.Create(CultureInfo.InvariantCulture, $"{account.ServerHost} refused {who} ({(int)refused.StatusCode} {refused.Message})"), why);
        }
        catch (Exception ex) when (ex is IOException or SmtpProtocolException or SmtpCommandException or ServiceNotConnectedException or TimeoutException or OperationCanceledException)
        {
            // The connection broke while the message was being handed over, and the
            // sent message may have gone - so it can only be checked now, not resent.
            result = new(EmailAttemptOutcome.Unknown, $"the connection to {account.ServerHost} broke while the message was being handed over ({ex.Message})", "hand-over-broke");
        }

        // Goodbye is a politeness; the message is already where it is going.
        if (client.IsConnected)
        {
            try
            {
                // CancellationToken.None lets the QUIT go out even after the caller cancelled.
                // Errors here are dropped because the result is already settled.
                await client.DisconnectAsync(quit: true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SmtpProtocolException or SmtpCommandException or TimeoutException)
            {
            }
        }

        return result;
    }

    public static MimeKit.MimeMessage Mime(MailAccount account, OutgoingEmail message)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(message);

        MimeKit.MimeMessage mime = new();
        mime.From.Add(new MimeKit.MailboxAddress(account.FromName, account.FromAddress.Trim()));
        mime.To.Add(MimeKit.MailboxAddress.Parse(message.To.Trim()));
        mime.Subject = message.Subject;

        // The time the note was written, and a message-id from the account's
        // own domain; both are what a mail server's own records expect of a
        // message.
        mime.Date = message.QueuedAt;
        string domain = account.FromAddress.Trim()[(account.FromAddress.Trim().IndexOf('@', StringComparison.Ordinal) + 1)..];
        // The id comes from the queued message's Id, so every try of one message carries the same
        // Message-Id.
        mime.MessageId = $"{message.Id:N}@{domain}";
        mime.Body = MailBody.For(message);
        return mime;
    }
}

/// <summary>
/// The sample transport: writes each message into its folder as a file,
/// rather than sending it.
/// </summary>
public sealed class SimulatedMailTransport : IMailTransport
{
    public const string Said = "sample mode: written to the sample folder, not sent";

    public SimulatedMailTransport(string folder)
    {
        Folder = folder ?? throw new ArgumentNullException(nameof(folder));
    }

    public string Folder { get; }

    public async Task<MailSendResult> SendAsync(MailAccount account, string password, OutgoingEmail message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(message);

        // Created on every send; this does nothing when the folder already exists.
        Directory.CreateDirectory(Folder);
        // The sample marks are applied before building, so the written file shows them in its
        // subject and body.
        message = message with { Subject = JalmeTia.Core.DemoMark.Subject(message.Subject), Body = JalmeTia.Core.DemoMark.Body(message.Body) };

        using MimeKit.MimeMessage mime = MailKitTransport.Mime(account, message);
        // Files are named by message id, so writing the same message again replaces its earlier
        // file.
        await mime.WriteToAsync(Path.Combine(Folder, message.Id.ToString("N") + ".eml"), cancellationToken).ConfigureAwait(false);
        return new MailSendResult(EmailAttemptOutcome.Sent, Said);
    }
}
