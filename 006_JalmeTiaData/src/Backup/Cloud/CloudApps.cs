using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>The apps this version of the program is registered as with each provider.</summary>
/// <remarks>
/// A provider whose client id is empty has no app registered for this version, so its drive
/// is switched off (<see cref="CloudDrives.SwitchedOff"/>).
/// </remarks>
public static class CloudApps
{
    /// <summary>The client id registered with Google; empty while none is.</summary>
    public const string GoogleClientId = "";

    /// <summary>Google's installed-app secret that goes with <see cref="GoogleClientId"/>.</summary>
    public const string GoogleClientSecret = "";

    /// <summary>The client id registered with Microsoft; empty while none is.</summary>
    public const string MicrosoftClientId = "";

    /// <summary>The registered app for <paramref name="provider"/>, or null when there is none.</summary>
    public static CloudApp? For(CloudProvider provider) => provider == CloudProvider.Google
        ? GoogleClientId.Length == 0 ? null : new CloudApp(CloudProvider.Google, GoogleClientId, GoogleClientSecret,
            new Uri("https://oauth2.googleapis.com/device/code"), new Uri("https://oauth2.googleapis.com/token"),
            "https://www.googleapis.com/auth/drive.file")
        : MicrosoftClientId.Length == 0 ? null : new CloudApp(CloudProvider.Microsoft, MicrosoftClientId, null,
            new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/devicecode"),
            new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/token"),
            "Files.ReadWrite.AppFolder User.Read Mail.Send offline_access");

    /// <summary>The provider whose drive a destination kind is.</summary>
    public static CloudProvider ProviderOf(BackupDestinationKind kind) => kind switch
    {
        BackupDestinationKind.GoogleDrive => CloudProvider.Google,
        BackupDestinationKind.OneDrive => CloudProvider.Microsoft,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Only Google Drive and OneDrive are cloud drives."),
    };
}
