/*
 * Sale corrections, recorded one at a time and read back as a list.
 */
using JalmeTia.Core.Corrections;

namespace JalmeTia.Data;

public interface ICorrectionRepository
{
    IReadOnlyList<SaleCorrection> All();

    void Record(SaleCorrection correction);
}
