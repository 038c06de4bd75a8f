using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Security;
using JalmeTia.Data.Site;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>
/// What settings remembers of a cloud drive: which drive and whose – and the refresh
/// token <i>sealed</i> through <see cref="JalmeTia.Core.Security.ISecretProtector"/>,
/// so it never leaves the machine in the clear.
/// </summary>
public sealed record CloudConnected(BackupDestinationKind Kind, string Account, string SealedToken);

/// <summary>
/// Opens the connection to the cloud drives' sign-in desk and attaches the one that
/// is switched on right now: <see cref="JalmeTia.Core.Backup.BackupDestinationKind.GoogleDrive"/>,
/// or <see cref="JalmeTia.Core.Backup.BackupDestinationKind.OneDrive"/>.
/// </summary>
public sealed class CloudDrives : ICloudSignIn, IDisposable
{
    private readonly ISecretProtector _secrets;
    private readonly Func<DateTimeOffset> _now;
    private readonly HttpClient _http;
    private readonly Func<CloudProvider, CloudApp?> _apps;

    public CloudDrives(ISecretProtector secrets, Func<DateTimeOffset> now, Func<CloudProvider, CloudApp?>? apps = null, HttpMessageHandler? handler = null)
    {
        _secrets = secrets;
        _now = now;
        // Both clients get a 30-minute overall timeout because a whole backup file travels in one
        // request; a handler passed in is not disposed along with the client.
        _http = handler is null
            ? new HttpClient(new SocketsHttpHandler { ConnectTimeout = SignedSiteHttp.ConnectTimeout }) { Timeout = TimeSpan.FromMinutes(30) }
            : new HttpClient(handler, false) { Timeout = TimeSpan.FromMinutes(30) };
        // A null app from this lookup means the drive is switched off, and Flow then throws with
        // the matching message.
        _apps = apps ?? (p => CloudApps.For(p));
    }

    public CloudApp? App(CloudProvider provider) => _apps(provider);

    private OAuthDeviceFlow Flow(CloudProvider provider) => new(App(provider)
        ?? throw new InvalidOperationException(SwitchedOff(provider)), _http, _now);

    public static string SwitchedOff(CloudProvider provider) => provider == CloudProvider.Google
        ? "Google Drive backups are switched off in this version: Harbor Systems has not set up its Google sign-in for Harbor-Mall-Manager yet."
        : "OneDrive backups are switched off in this version: Harbor Systems has not set up its Microsoft sign-in for Harbor-Mall-Manager yet.";

    /// <summary>Asks the drive's sign-in desk for a device code to show the shop.</summary>
    public Task<DeviceCode> StartAsync(CloudProvider provider, CancellationToken cancellationToken = default) => Flow(provider).StartAsync(cancellationToken);

    /// <summary>
    /// One look at the drive's answer so far. When the shop has approved the sign-in
    /// the refresh token is sealed, checked by spending it once – and the drive
    /// <i>itself</i> names the account on that spending, its name kept beside the
    /// seal.
    /// </summary>
    public async Task<(CloudConnected? Connected, bool SlowDown)> PollAsync(CloudProvider provider, DeviceCode code, CancellationToken cancellationToken = default)
    {
        var flow = Flow(provider);
        var (tokens, slowDown) = await flow.PollAsync(code, cancellationToken).ConfigureAwait(false);
        if (tokens is null)
        {
            return (null, slowDown);
        }

        var refresh = tokens.RefreshToken;
        // Without a refresh token the register could not renew the sign-in later, so the
        // connection is refused now rather than failing at the first backup.
        if (refresh is not { Length: > 0 })
        {
            throw new CloudSignInException($"{flow.App.DriveName} signed in but gave nothing to stay signed in with. Try connecting it again.");
        }

        var sealedToken = _secrets.Protect(refresh);
        // The freshly minted tokens are handed in as current, so asking whose drive this is does
        // not spend the refresh token a second time.
        var session = new CloudSession(flow, sealedToken, _secrets, _now, current: tokens);
        string account;
        try
        {
            // The keep count of 30 and the empty account apply only to this one lookup; the
            // account name comes from the drive itself.
            account = await Destination(provider, session, 30, string.Empty).WhoAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (BackupDestinationException e)
        {
            throw new CloudSignInException($"Signed in, but {flow.App.DriveName} did not say whose drive it is: {e.Message}", e);
        }

        // SlowDown is false here since polling is over once the sign-in is approved.
        return (new CloudConnected(flow.App.Kind, account, sealedToken), false);
    }

    /// <summary>The destination a settings line describes, or the sign-in error.</summary>
    public IBackupDestination For(BackupDestinationSettings settings, Action<string>? renewed = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var provider = CloudApps.ProviderOf(settings.Kind);
        // The renewed callback reaches the session so that a refresh token turned over by the
        // drive can be written back to settings.
        var session = new CloudSession(Flow(provider), settings.SealedToken, _secrets, _now, renewed);
        return Destination(provider, session, settings.Keep, settings.Account);
    }

    private CloudDriveDestination Destination(CloudProvider provider, CloudSession session, int keep, string account) => provider == CloudProvider.Google
        ? new GoogleDriveBackupDestination(session, _http, keep, account)
        : new OneDriveBackupDestination(session, _http, keep, account, 10485760);

    public void Dispose() => _http.Dispose();
}
