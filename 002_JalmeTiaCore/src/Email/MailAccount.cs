using System.Text.Json.Serialization;

namespace JalmeTia.Core.Email;

/// <summary>
/// One account mail goes out from: the shop's own (no <see cref="UserId"/>) or one person's. Its
/// password is kept only sealed.
/// </summary>
/// <param name="Id">The account's own id, kept across saves.</param>
/// <param name="Kind">Gmail, whose server is fixed, or any other SMTP server.</param>
/// <param name="FromAddress">The address it sends as.</param>
/// <param name="FromName">The name it sends as.</param>
public sealed record MailAccount(Guid Id, MailServerKind Kind, string FromAddress, string FromName)
{
    /// <summary>Gmail's own mail server.</summary>
    public const string GmailHost = "smtp.gmail.com";

    /// <summary>Whose own account it is; <c>null</c> for the shop's.</summary>
    public string? UserId { get; init; }

    /// <summary>The server's address, for an SMTP account.</summary>
    public string Host { get; init; } = string.Empty;

    public int Port { get; init; } = 587;

    public MailSecurity Security { get; init; } = MailSecurity.StartTls;

    /// <summary>The account name the server signs in with, where it is not the address itself.</summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>The password, sealed; <c>null</c> or empty when none is saved.</summary>
    public string? SealedPassword { get; init; }

    /// <summary>The server the mail is handed to: Gmail's for a Gmail account, else <see cref="Host"/>.</summary>
    [JsonIgnore]
    public string ServerHost => Kind == MailServerKind.Gmail ? GmailHost : Host.Trim();

    /// <summary>The name signed in with: <see cref="UserName"/>, or the address when there is none.</summary>
    [JsonIgnore]
    public string SignInName => string.IsNullOrWhiteSpace(UserName) ? FromAddress.Trim() : UserName.Trim();

    /// <summary>A Gmail account: Gmail's server, port 587 with STARTTLS, signed in as the address.</summary>
    public static MailAccount Gmail(Guid id, string fromAddress, string fromName) =>
        new(id, MailServerKind.Gmail, fromAddress.Trim(), fromName.Trim())
        {
            Port = 587,
            Security = MailSecurity.StartTls,
        };

    /// <summary>Why mail cannot go out from this account as it is, or <c>null</c> when it can.</summary>
    public string? Problem()
    {
        if (!EmailAddress.LooksRight(FromAddress))
            return "the address it sends from is not an email address.";
        if (Kind == MailServerKind.Smtp && string.IsNullOrWhiteSpace(Host))
            return "type the mail server's address.";
        if (Port is < 1 or > 65535)
            return "the port is a number (587, or 465).";
        return null;
    }
}
