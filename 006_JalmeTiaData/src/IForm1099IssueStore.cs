/*
 * Issued 1099 forms, recorded a list per call and read back together.
 */
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data;

public interface IForm1099IssueStore
{
    IReadOnlyList<Form1099Issued> All();

    void Record(IReadOnlyList<Form1099Issued> issued);
}
