using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup;

/// <summary>
/// Everything the shell is allowed to do with backups.
/// </summary>
/// <remarks>
///   <para>
///     Settings handed to a method are used for that call and saved for
///     nothing. That is what tell-not-ask means here: the shell computes
///     the settings from what its form says, and this object does not
///     reach back to read them.
///   </para>
/// </remarks>
public interface IBackupDesk
{
    /// <summary>The settings in force.</summary>
    BackupSettings Settings { get; }

    /// <summary>How the last backup went, or an empty reading.</summary>
    BackupStatus Status { get; }

    /// <summary>True when there is something to do the backing up with, whether or not it is turned on yet.</summary>
    bool CanBackUp { get; }

    /// <summary>Back up now, with the settings in force. One destination failing does not stop the others.</summary>
    Task<BackupRun> BackUpNowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///   Back up now with <paramref name="settings"/>, which are used
    ///   for this call and saved for nothing.
    /// </summary>
    /// <remarks>
    ///   The shell has to be able to back up with what is in front of it,
    ///   not only with the saved settings.
    /// </remarks>
    Task<BackupRun> BackUpNowAsync(BackupSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    ///   Back up now, open the copy that came back, and check it.
    /// </summary>
    /// <param name="settings">
    ///   The settings in force. When null, the ones this desk holds are used.
    /// </param>
    Task<BackupRun> TestRestoreNowAsync(BackupSettings? settings = null, CancellationToken cancellationToken = default);

    /// <summary>
    ///   Connect to a place, write and read one file there, and delete it, without
    ///   making a copy of the database.
    /// </summary>
    /// <remarks>
    ///   One line per place, in its own words, working or not, after any
    ///   line saying what is wrong with the settings themselves.
    /// </remarks>
    Task<IReadOnlyList<string>> TestAsync(BackupSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    ///   What the owner wrote down when she turned backups on, in her
    ///   words and ready to put in an envelope.
    /// </summary>
    string? RecoveryKeyText();

    /// <summary>
    ///   The backup settings changed. Apply them and decide what the
    ///   reading should show.
    /// </summary>
    void SettingsChanged();

    /// <summary>
    ///   Fires when something backup-shaped has happened that the reading
    ///   does not otherwise find out about. The shell subscribes and reads
    ///   <see cref="Status"/>.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    ///   Whether this copy of the till can lock her copies. False unless
    ///   an implementation says otherwise.
    /// </summary>
    bool CanLockForOwner => false;

    /// <summary>
    ///   When the key, the destinations, the schedule or the keep-how-many
    ///   number changed while a lock had been taken, the line to put on
    ///   the screen. Null by default.
    /// </summary>
    string? KeyChangedNote => null;

    /// <summary>
    ///   She says she has written the key down. Does nothing by default.
    /// </summary>
    void RecoveryKeyKept() { }

    /// <summary>
    ///   Nothing, or what to put under the lock controls in one line.
    /// </summary>
    string? OwnerLockNote => null;

    /// <summary>
    ///   Ask what she currently has locked, for the section she opens.
    ///   By default this returns at once.
    /// </summary>
    Task CheckOwnerLockAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    ///   Lock her copies against her own mistakes, with the password and the
    ///   owner code.
    /// </summary>
    /// <remarks>
    ///   By default this raises an InvalidOperationException, which is why the
    ///   group it closes is disabled rather than left to show a fault.
    /// </remarks>
    /// <returns>The answer to show her.</returns>
    Task<string> LockForOwnerAsync(
        string password,
        string ownerCode,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("Restore by sign-in needs a register activated on GALBERIX's site.");
}
