namespace JalmeTia.Data.Backup;

/// <summary>
/// State of backups as shown.
/// </summary>
public enum BackupStanding
{
    Off,
    BackedUp,
    NotYet,
    Overdue,
    Failed,
    TestFailed,
}
