using System.Globalization;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.Backup;

/// <summary>
/// The backup recovery key sheet: the recovery key as a print document,
/// with how to keep and use it.
/// </summary>
public static class RecoveryKeySheet
{
    /// <summary>The sheet as a print document: the store's name, the title and
    /// who printed it when, the recovery key in the middle, and the storage
    /// advice under it.</summary>
    public static ReportDocument Document(string storeName, string recoveryKey, DateTimeOffset printedAt, string printedBy)
    {
        // The store name and printer are not checked. Only a blank key is refused.
        ArgumentException.ThrowIfNullOrWhiteSpace(recoveryKey);
        return new ReportDocument(
            "Backup recovery key",
            [
                storeName,
                "Backup recovery key - keep this sheet in the office safe",
                $"Printed {printedAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture)} by {printedBy}",
                string.Empty,
                $"    {recoveryKey}",
                string.Empty,
                "This key opens every backup of this shop, wherever it is kept. Anyone who has it can read the",
                "backups, so keep it where the shop's cash and checks are kept, and nowhere else - not in a file,",
                "not in an email, not in a photo.",
                string.Empty,
                "When a computer has to be set up again from a backup, the first run asks for this key.",
                "The dashes and spaces do not matter when it is typed.",
                string.Empty,
                "Larkspur also holds a sealed copy of it, which only Larkspur can open, offline, if this sheet is lost.",
                "If the key is ever changed (Settings > Registers, after a computer is taken out of use), print a new sheet",
                "and keep the old one too: backups taken before the change still need it.",
            ]);
    }
}
