using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Email;

/// <summary>
/// The names and keys the automatic reports are sent and settled under. The
/// <c>About</c> tag is what the delivery ledger keys on.
/// </summary>
public static class AutomaticReports
{
    /// <summary>
    /// The fixed, scripted name of the automatic end-of-day report.
    /// </summary>
    public const string EndOfDay = "end-of-day";

    /// <summary>The fixed, scripted name of the automatic period summary.</summary>
    public const string PeriodSummary = "period-summary";

    /// <summary>
    /// How many whole days back an end of day that could not be sent at its own close
    /// is still looked for.
    /// </summary>
    public const int EndOfDayLooksBackDays = 7;

    /// <summary>
    /// The day the delivery ledger settles — "2026-06-14". Culture-invariant, because
    /// this is a storage key: the same day is the same key on every till and in every
    /// session.
    /// </summary>
    public static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The key an <b>amended</b> end of day settles under: the day the position was
    /// retaken for, and the id of the point it replaces — so it never shares the key of
    /// the original send, and two amendments stay two sends.
    /// </summary>
    public static string Retaken(DateOnly day, Guid replaces)
        => $"{Day(day)}:replaces:{replaces:N}";

    /// <summary>
    /// The month a period summary is keyed under — "2026-08", culture-invariant.
    /// </summary>
    public static string Month(DateOnly firstOfMonth) => firstOfMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>
    /// The delivery ledger's tag for one period's report — <c>auto:end-of-day:2026-06-14</c>.
    /// Deterministic.
    /// </summary>
    public static string About(string report, string period) => "auto:" + report + ":" + period;

    /// <summary>
    /// The message id for one (report, period, recipient), derived from the About tag
    /// and the recipient. A digest, not the raw words, and deterministic, so a retried
    /// send keeps the same id; the recipient is part of it, so two recipients of one
    /// report get two ids.
    /// </summary>
    public static Guid MessageId(string report, string period, string to)
    {
        // Trimmed and lower-cased, so two spellings of one address give one id.
        var normalised = About(report, period) + "|" + to.Trim().ToLowerInvariant();
        // Only the first 16 bytes of the SHA-256 digest are kept, because a Guid holds exactly 16
        // bytes. The same report, period and address therefore always give the same id.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalised)).AsSpan(0, 16).ToArray();
        // Byte 7 holds the version nibble in the byte layout the Guid constructor reads. It is
        // masked and set so the id reads as version 8.
        digest[7] = (byte)((digest[7] & 0x0F) | 0x80); // A version-8 id, for hygiene — it is a valid Guid
        // The top two bits of byte 8 are set to binary 10, the RFC variant. The other six bits
        // stay as the digest gave them.
        digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
        return new Guid(digest);
    }
}
