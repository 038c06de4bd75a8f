using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup;

/// <summary>
///   The till with no desk at all, which is the whole of the demonstration.
/// </summary>
/// <remarks>
///   Nothing here reaches for a folder or a network, nothing is kept between
///   starts, and backing up is refused rather than faked: saying "backed up"
///   when nothing was copied is what No-Surprises forbids, and a demonstration
///   is no excuse for lying about a safety net. The ANSWERS are the honest ones
///   a till with no backup configured gives.
/// </remarks>
public sealed class NoBackupDesk : IBackupDesk
{
    /// <summary>The defaults: off, and nothing in any of the places.</summary>
    public BackupSettings Settings => BackupSettings.Default;

    /// <summary>An empty reading: there are no backups, so no warning.</summary>
    public BackupStatus Status => new(
        On: false,
        LastSuccessAt: null,
        LastRun: null,
        NextDueAt: null,
        WarnAfter: TimeSpan.FromHours(24),
        LastTest: null);

    /// <summary>False: there is nothing to do the backing up with.</summary>
    public bool CanBackUp => false;

    /// <summary>Nothing happens, so nothing is announced.</summary>
    public event EventHandler? Changed { add { } remove { } }

    /// <summary>Never: there is nothing that could have been backed up.</summary>
    public Task<BackupRun> BackUpNowAsync(CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("The demonstration keeps nothing, so there is nothing to back up.");

    /// <summary>Never: still nothing to back up.</summary>
    public Task<BackupRun> BackUpNowAsync(BackupSettings settings, CancellationToken cancellationToken = default)
        => BackUpNowAsync(cancellationToken);

    /// <summary>Never: there is nothing to restore.</summary>
    public Task<BackupRun> TestRestoreNowAsync(BackupSettings? settings = null, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("The demonstration keeps nothing, so there is nothing to restore.");

    /// <summary>No destination is there to connect to.</summary>
    public Task<IReadOnlyList<string>> TestAsync(BackupSettings settings, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>(["The demonstration has no backups."]);

    /// <summary>No key exists, so there is nothing to write down.</summary>
    public string? RecoveryKeyText() => null;

    /// <summary>Nothing to apply.</summary>
    public void SettingsChanged() { }
}
