namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Which route a backup key is opened through.
/// </summary>
public enum BackupKeyRoute
{
    /// The owner's sign-in or a recovery key.
    OwnerSignInOrRecoveryKey,

    /// A recovery key.
    RecoveryKey,

    /// A cloud sign-in, then the owner's sign-in or a recovery key.
    CloudSignInThenOwnerOrRecoveryKey,
}
