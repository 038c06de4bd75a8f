/*
 * Licence rows by string key, plus queries over this register's own entries by sequence and time.
 */
namespace JalmeTia.Data;

public interface ILicenceStore
{
    string? ReadLicenceRow(string key);

    void WriteLicenceRow(string key, string value);

    long HighestOwnSequence();

    DateTimeOffset? NewestOwnEntryAbove(long sequence);

    DateTimeOffset? NewestOwnEntryBefore(DateTimeOffset before);

    bool CurrentKeyWroteNewestOwnEntry();
}
