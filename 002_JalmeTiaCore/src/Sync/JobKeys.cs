using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Sync;

/// <summary>
/// Job keys, by kind: 'backup:2026-10-03', 'statements:2026-09', 'report-email:3:2026-09', and
/// 'key-roll:id'.
/// </summary>
public static class JobKeys
{
    /// <summary>Each register's own backup, on whatever day it makes one.</summary>
    public static string Backup(DateOnly day) => "backup:" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The dealer billing run for one month.</summary>
    public static string Statements(BillingMonth month) => $"statements:{month}";

    /// <summary>A scheduled email report, for one calendar period.</summary>
    public static string ReportEmail(string report, string period) => $"report-email:{report}:{period}";

    /// <summary>A key roll, for a key id that was retired.</summary>
    public static string KeyRoll(string retiredKeyId) => "key-roll:" + retiredKeyId;
}
