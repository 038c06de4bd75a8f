/*
 * Z reports taken, recorded one at a time and listed together.
 */
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data;

public interface IZReportRepository
{
    IReadOnlyList<ZReportTaken> All();

    void Record(ZReportTaken taken);
}
