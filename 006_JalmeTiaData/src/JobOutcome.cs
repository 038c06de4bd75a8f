/*
 * The four ways a job run can end up.
 */
namespace JalmeTia.Data;

public enum JobOutcome
{
    Ran,
    Standby,
    AlreadyClaimed,
    Failed,
}
