/*
 * Settles an edited record's group, either taking another entry or keeping it, naming who posted.
 */
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Data;

public interface IRecordEdits
{
    void UseOther(string recordKey, string group, Guid otherEntry, PostedBy by);

    void Keep(string recordKey, string group, PostedBy by);
}
