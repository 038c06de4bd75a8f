using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>The program as one provider knows it: the client registered there, where its
/// device-flow sign-in desk is, and what it asks to be allowed.</summary>
/// <param name="Provider">Whose app it is.</param>
/// <param name="ClientId">The client id the provider gave the program.</param>
/// <param name="ClientSecret">Google's installed-app secret (not a secret in practice); null for Microsoft.</param>
/// <param name="DeviceEndpoint">Where a device code is asked for.</param>
/// <param name="TokenEndpoint">Where a device code or a refresh token is turned into tokens.</param>
/// <param name="Scope">What the sign-in asks for, space-separated.</param>
public sealed record CloudApp(
    CloudProvider Provider,
    string ClientId,
    string? ClientSecret,
    Uri DeviceEndpoint,
    Uri TokenEndpoint,
    string Scope)
{
    /// <summary>The drive's name as the shop knows it.</summary>
    public string DriveName => Provider == CloudProvider.Google ? "Google Drive" : "OneDrive";

    /// <summary>The kind of backup destination the drive is.</summary>
    public BackupDestinationKind Kind => Provider == CloudProvider.Google ? BackupDestinationKind.GoogleDrive : BackupDestinationKind.OneDrive;
}
