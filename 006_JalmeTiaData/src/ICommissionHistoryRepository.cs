/*
 * Commission changes, recorded one by one; Record hands back a CommissionChange.
 */
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data;

public interface ICommissionHistoryRepository
{
    IReadOnlyList<CommissionChange> All();

    CommissionChange Record(CommissionChange change);
}
