using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Backup;

/// <summary>
/// One place a finished backup is delivered.
/// </summary>
/// <param name="Kind">which delivery this is, and whose account it belongs to</param>
/// <param name="Path">a <see cref="BackupDestinationKind.Folder"/>'s folder</param>
/// <param name="Keep">how many of this destination's own backups it keeps</param>
/// <remarks>
/// <see cref="BackupDestinationKind.Folder"/> may appear more than once;
/// <see cref="BackupDestinationKind.OneDrive"/>,
/// <see cref="BackupDestinationKind.GoogleDrive"/> and
/// <see cref="BackupDestinationKind.GtServer"/> appear at most once.
/// </remarks>
public sealed record BackupDestinationSettings(BackupDestinationKind Kind, string Path = "", int Keep = 30)
{
    /// <summary>This destination's own hour, overriding <see cref="BackupSettings.DailyAt"/> when set.</summary>
    public TimeOnly? At { get; init; }

    /// <summary>
    /// The days a backup goes out on, or null for every day.
    /// </summary>
    public IReadOnlyList<DayOfWeek>? Days { get; init; }

    /// <summary>
    /// The account a cloud destination is signed in with, shown in its
    /// <see cref="Name"/>.
    /// </summary>
    public string Account { get; init; } = string.Empty;

    /// <summary>
    /// The account's grant, sealed.
    /// </summary>
    public string? SealedToken { get; init; }

    /// <summary>Whether this destination is one of the two personal clouds.</summary>
    public bool IsCloudDrive => Kind is BackupDestinationKind.GoogleDrive or BackupDestinationKind.OneDrive;

    /// <summary>What the settings page and the alerts call this destination.</summary>
    public string Name => Kind switch
    {
        BackupDestinationKind.GtServer => "GT server",
        // With the account name, so two drives named the same are told apart.
        BackupDestinationKind.GoogleDrive => Account.Length > 0 ? $"Google Drive ({Account})" : "Google Drive",
        BackupDestinationKind.OneDrive => Account.Length > 0 ? $"OneDrive ({Account})" : "OneDrive",
        _ => $"Folder {Path}",
    };

    /// <summary>An identifier that does not change for the same destination.</summary>
    public string Key => Kind switch
    {
        BackupDestinationKind.GtServer => "gt",
        BackupDestinationKind.GoogleDrive => "google-drive",
        BackupDestinationKind.OneDrive => "onedrive",
        _ => "folder-" + Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(Path.Trim().ToUpperInvariant())))[..12],
    };

    /// <summary>A one-line reason this destination can never back up, or null when it can.</summary>
    public string? Problem() => Kind switch
    {
        BackupDestinationKind.Folder when string.IsNullOrWhiteSpace(Path) => "A folder destination needs a folder.",
        BackupDestinationKind.Folder when Keep < 1 => "A folder keeps at least one backup.",
        BackupDestinationKind.GtServer when Days is not null =>
            "GT's server takes one backup every night: it has no days to pick.",
        _ when Keep < 1 => Name + " keeps at least one backup.",
        // An empty list would be a backup that never runs and an alert that
        // never clears.
        _ when Days is { Count: 0 } => Name + ": pick at least one day, or leave the days blank for every day.",
        _ when IsCloudDrive && string.IsNullOrEmpty(SealedToken) =>
            Name + " is not connected: sign in with the shop's own account first.",
        _ => null,
    };

    /// <summary>The days a folder's settings row keeps (see <see cref="BackupDays.Format"/>).</summary>
    public string DaysText => BackupDays.Format(Days);
}
