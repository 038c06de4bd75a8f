using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core.Email;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One outgoing-mail account, the shop's or one person's, as the settings page edits it: its
/// server, what it sends as, and its password.
/// </summary>
/// <remarks>
/// <para>
/// A password is never fetched back into the page. A saved one is only kept sealed, or
/// replaced by one that is typed again.
/// </para>
/// </remarks>
public sealed partial class MailAccountFields : ObservableObject
{
    /// <remarks>
    /// <para>
    /// This is spelled out on the page, not merely explained: a person who changes the
    /// server is changing where the password would be sent, and the register will not carry
    /// a sealed password off to a new server without being told to.
    /// </para>
    /// </remarks>
    public const string ServerChangedText =
        "the mail server changed, so type its password again - a saved password is only ever sent to the server it was saved for.";

    /// <summary>The protection the saved password is opened with.</summary>
    private readonly ISecretProtector _secrets;

    private MailAccount? _saved;

    /// <summary>How the saved password reads - and nothing of it leaves the seal.</summary>
    private SecretState _savedPassword;

    /// <summary>A password typed and not yet saved. <c>null</c> is "none typed".</summary>
    private string? _newPassword;

    /// <param name="userId">
    /// <c>null</c> is the shop's own account (what the registers send goes out from it); an id
    /// is that person's own (what they send goes out as them)
    /// (<see cref="MailAccount.UserId" />).
    /// </param>
    /// <param name="ownerLabel">"<em>…</em>'s own mail account", words and no id.</param>
    /// <param name="saved">
    /// The account's existing saved settings, or <c>null</c> if there are none; which is what
    /// <see cref="Use" /> starts as.
    /// </param>
    /// <param name="secrets">The protection every saved password here is opened with.</param>
    public MailAccountFields(string? userId, string ownerLabel, MailAccount? saved, ISecretProtector secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);

        UserId     = userId;
        OwnerLabel = ownerLabel;

        _saved = saved;
        Use    = saved is not null;

        // With nothing saved, the fields start as a Gmail account on port 587 using STARTTLS.
        IsGmail     = saved is null || saved.Kind != MailServerKind.Smtp;
        FromAddress = saved?.FromAddress ?? string.Empty;
        FromName    = saved?.FromName    ?? string.Empty;
        // Host and user name are taken only from an SMTP account; a saved Gmail account leaves
        // them empty.
        Host        = saved is not null && saved.Kind == MailServerKind.Smtp ? saved.Host : string.Empty;
        PortText    = (saved?.Port ?? 587).ToString(CultureInfo.InvariantCulture);
        UseTls      = saved is not null && saved.Security == MailSecurity.Tls;
        UserName    = saved is not null && saved.Kind == MailServerKind.Smtp ? saved.UserName : string.Empty;

        _secrets       = secrets;
        _savedPassword = StateOf(saved, secrets);
    }

    private static SecretState StateOf(MailAccount? account, ISecretProtector secrets)
    {
        var sealed_ = account?.SealedPassword;

        if (string.IsNullOrEmpty(sealed_)) return SecretState.NotSet;

        // A seal this register cannot open reads as Unreadable rather than NotSet, so the page asks
        // for the password again instead of claiming none was saved; the opened text itself is
        // dropped at once.
        return secrets.Unprotect(sealed_) is null ? SecretState.Unreadable : SecretState.Set;
    }

    /// <summary>Whose account this is: no id, the shop's own; an id, that person's.</summary>
    public string? UserId { get; }

    /// <summary>"The shop's own" or "<em>…</em>'s own", words and no id.</summary>
    public string OwnerLabel { get; }

    /// <summary>What these settings are for, in the words the page shows above them.</summary>
    public string UseLabel => UserId is null
        ? "The shop's mail account - what the registers send goes out from it"
        : $"{OwnerLabel}'s own mail account - what {OwnerLabel} sends goes out as them";

    /// <summary>
    /// Whether there is an account at all. Off, and <see cref="Build" /> gives none and no problem.
    /// </summary>
    [ObservableProperty] public partial bool Use { get; set; }

    /// <summary>
    /// <c>true</c> for a Gmail account - Gmail's fixed server and port; <c>false</c> for any
    /// other SMTP server, whose address is typed.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGmail { get; set; }

    [ObservableProperty] public partial string FromAddress { get; set; }
    [ObservableProperty] public partial string FromName    { get; set; }

    /// <summary>An account's own server's address; read only when <see cref="IsGmail" /> is off.</summary>
    [ObservableProperty]
    public partial string Host { get; set; }

    /// <summary>The port, as typed; whether it is a number is only said when they are saved.</summary>
    [ObservableProperty]
    public partial string PortText { get; set; }

    /// <summary>
    /// <c>true</c> for TLS, <c>false</c> for STARTTLS - how an account's own server's
    /// connection is encrypted.
    /// </summary>
    [ObservableProperty]
    public partial bool UseTls { get; set; }

    /// <summary>The account name the server signs in with, where it needs one.</summary>
    [ObservableProperty]
    public partial string UserName { get; set; }

    /// <summary>
    /// Every field that makes up the server re-raises the password status, because changing any of
    /// them can turn a kept password into one that must be typed again.
    /// </summary>
    partial void OnIsGmailChanged(bool value) => ServerFieldChanged();

    partial void OnHostChanged(string value) => ServerFieldChanged();

    partial void OnPortTextChanged(string value) => ServerFieldChanged();

    partial void OnUseTlsChanged(bool value) => ServerFieldChanged();

    /// <summary>What the password is, in words – and never the password itself.</summary>
    public string PasswordStatus => _newPassword is not null
        ? "New password typed - sealed when you save"
        : ServerChanged
            ? "The server changed - type its password again"
            : _savedPassword switch
            {
                SecretState.Set    => "Set",
                SecretState.Unreadable => "Saved, but this register cannot open it - type it again",
                _                  => IsGmail ? "Not set - type the app password Google made for this program" : "Not set",
            };

    /// <summary>Whether a new password was typed and not yet saved.</summary>
    public bool HasNewPassword => _newPassword is not null;

    /// <summary>
    /// A server field changed, so the password's status and whether the server changed may
    /// read differently.
    /// </summary>
    private void ServerFieldChanged()
    {
        // These are derived values with no backing field, so they are raised by hand when a server
        // field changes.
        OnPropertyChanged(nameof(PasswordStatus));
        OnPropertyChanged(nameof(ServerChanged));
    }

    /// <summary>
    /// Whether the server about to be saved is not the one the saved password was sealed for.
    /// </summary>
    public bool ServerChanged
    {
        get
        {
            var saved = _saved;

            // A changed server only matters when a sealed password exists; an account with no
            // saved password can move servers freely, since nothing would be carried along.
            return saved is { SealedPassword.Length: > 0 } && !SameServer(saved);
        }
    }

    /// <summary>The server the saved password was sealed for, in the same words <see cref="TypedServer" /> types it back.</summary>
    public string SavedServer => _saved is { } saved ? ServerText(saved.ServerHost, saved.Port, saved.Security) : string.Empty;

    /// <summary>
    /// The server the currently-typed fields point at: Gmail's when <see cref="IsGmail" /> is on,
    /// otherwise the typed one.
    /// </summary>
    public string TypedServer => IsGmail
        ? ServerText("smtp.gmail.com", 587, MailSecurity.StartTls)
        : ServerText(Host.Trim(), NumberText.TryInt(PortText, out var port) ? port : -1,
                     UseTls ? MailSecurity.Tls : MailSecurity.StartTls);

    /// <summary>
    /// Both sides of the server comparison go through here, so the host is lower-cased and the port
    /// formatted invariantly; "SMTP.Example.com", 465, Tls and "smtp.example.com", 465, Tls both
    /// read "smtp.example.com:465 TLS".
    /// </summary>
    private static string ServerText(string host, int port, MailSecurity security) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{host.ToLowerInvariant()}:{port} {(security == MailSecurity.Tls ? "TLS" : "STARTTLS")}");

    /// <summary>
    /// The kind is compared as well as the text, so a Gmail account and an SMTP account typed with
    /// Gmail's own host, port and security still count as different servers. An unparsable port
    /// becomes -1 in TypedServer, which never matches a saved port, so it also reads as a changed
    /// server.
    /// </summary>
    private bool SameServer(MailAccount saved) =>
        (IsGmail ? MailServerKind.Gmail : MailServerKind.Smtp) == saved.Kind
     && string.Equals(TypedServer, SavedServer, StringComparison.Ordinal);

    /// <summary>Keep the saved password (<c>null</c>), or replace it with a typed one. Never a saved one fetched back.</summary>
    public void EnterPassword(string? typed)
    {
        // Not NotifyPropertyChangedFor: the password is not a property of this object.
        _newPassword = string.IsNullOrEmpty(typed) ? null : typed;

        // The status text depends on whether a password has been typed, so it is raised along with
        // HasNewPassword.
        OnPropertyChanged(nameof(PasswordStatus));
        OnPropertyChanged(nameof(HasNewPassword));
    }

    /// <summary>The page saved <paramref name="nowSaved" />, so what the saved state reads as is what it now is.</summary>
    internal void Saved(MailAccount? nowSaved)
    {
        // After a save, the saved account is the one just written, and the typed password is
        // cleared so the status reads from the new seal.
        _saved         = nowSaved;
        _savedPassword = StateOf(nowSaved, _secrets);
        _newPassword   = null;

        OnPropertyChanged(nameof(HasNewPassword));
        OnPropertyChanged(nameof(PasswordStatus));
        // The saved server may now equal the typed one, so this can turn off.
        OnPropertyChanged(nameof(ServerChanged));
    }

    /// <summary>Tests only: the password that would be used, or <c>null</c>.</summary>
    internal string? PasswordForTest(ISecretProtector secrets) => _newPassword
        ?? (ServerChanged ? null : _saved?.SealedPassword is { Length: > 0 } sealed_ ? secrets.Unprotect(sealed_) : null);

    /// <summary>
    /// The account built from the fields, or <c>null</c> with <paramref name="problem" /> set - which
    /// names whose account it is, so a list of problems can be read.
    /// </summary>
    internal MailAccount? Build(ISecretProtector? sealWith, out string? problem)
    {
        problem = null;

        // Off gives null with no problem, so a caller tells "no account" from "invalid" by the
        // problem, not by the null.
        if (!Use) return null;

        if (!NumberText.TryInt(PortText, out var port))
        {
            problem = $"{OwnerLabel}: the port is a number (587, or 465).";
            return null;
        }

        // This runs after the port check, so a bad port is reported first. Only a newly typed
        // password lets a save go ahead once the server has changed.
        if (_newPassword is null && ServerChanged)
        {
            problem = $"{OwnerLabel}: {ServerChangedText}";
            return null;
        }

        // Reusing the saved id lets a save replace the same account; only a first save gets a new
        // one.
        var id   = _saved?.Id ?? Guid.CreateVersion7();
        // With nothing typed, the old seal is kept as it is; the check above ensures it is kept
        // only for the same server it was sealed for.
        var seal = _newPassword is null ? _saved?.SealedPassword
                 : sealWith is not null ? sealWith.Protect(_newPassword) : "sk:v2:typed";   // a test seals nothing

        MailAccount a;

        if (!IsGmail)
        {
            a = new MailAccount(id, MailServerKind.Smtp, FromAddress.Trim(), FromName.Trim())
            {
                UserId         = UserId,
                Host           = Host.Trim(),
                Port           = port,
                Security       = UseTls ? MailSecurity.Tls : MailSecurity.StartTls,
                UserName       = UserName.Trim(),
                SealedPassword = seal
            };
        }
        else
        {
            // Gmail's own server settings; Host, Port and UseTls are not read on this path.
            a = MailAccount.Gmail(id, FromAddress, FromName) with
            {
                UserId         = UserId,
                SealedPassword = seal
            };
        }

        // The account's own rules are checked last, on the finished account, and the message gets
        // the owner's label so a combined list says whose it is.
        if (a.Problem() is { } invalid)
        {
            problem = $"{OwnerLabel}: {invalid}";

            return null;
        }

        return a;
    }
}
