/*
 * Stored value adjustments, added one at a time and listed together.
 */
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data;

public interface IStoredValueRepository
{
    IReadOnlyList<StoredValueAdjustment> Adjustments();

    void Adjust(StoredValueAdjustment adjustment);
}
