namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The answer to a change request.
/// </summary>
public enum ChangeVerdict
{
    /// The change is approved.
    Approved,

    /// The change awaits a decision.
    Pending,

    /// The change is refused.
    Refused,
}
