using System.Globalization;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Records, once a day, that a register's place in the log's order jumped outside the
/// Lamport band, so a check that runs many times a day reports each jump only once.
/// </summary>
/// <remarks>
/// The setting holds <c>"&lt;date&gt;,&lt;stations&gt;"</c>. A station joins the list the
/// first time its jump is met on that date. A new date starts the list afresh.
/// </remarks>
public sealed class LamportJumpNotices
{
    /// <summary>The local setting that holds the date and the stations already noticed on this machine.</summary>
    public const string Setting = "lamport-jumps-noted";

    private readonly PosDatabase _db;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string> _record;
    private readonly Lock _gate = new();

    /// <summary>Takes the database, the clock (so a test can say when "today" is), and the record to write into.</summary>
    public LamportJumpNotices(PosDatabase db, Func<DateTimeOffset> now, Action<string> record)
    {
        _db = db;
        _now = now;
        _record = record;
    }

    /// <summary>Records the jumps met today that this machine has not already noted, and says how many.</summary>
    /// <exception cref="Exception">The setting could not be read or written.</exception>
    public int Notice(IEnumerable<LamportJump> jumps)
    {
        ArgumentNullException.ThrowIfNull(jumps);

        // Read once, so a lazy sequence is not walked twice and an empty one returns before the
        // setting is touched.
        var found = jumps.ToList();
        if (found.Count == 0) { return 0; }

        lock (_gate)
        {
            // The date is taken under the lock and in the invariant culture, so two calls
            // straddling midnight cannot mix days and the text compares equal on any machine.
            var today = _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var kept = (_db.LocalSetting(Setting) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Only a setting whose first part is today's date carries its stations forward; an
            // empty, missing or older setting starts an empty list.
            var noted = kept.Length > 0 && kept[0] == today
                ? kept.Skip(1).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>();

            var recorded = 0;
            foreach (var jump in found)
            {
                // One notice per station per day: a second jump by the same station, in this call
                // or an earlier one today, is skipped.
                if (!noted.Add(jump.Entry.Station.ToString(CultureInfo.InvariantCulture))) { continue; }
                _record(jump.Describe());
                recorded++;
            }

            // Written back even when nothing new was recorded, so an older date is replaced by
            // today's. Stations are sorted so the same set always gives the same text, for example
            // "2026-01-05,12,3,7" in ordinal order.
            _db.SaveLocalSetting(Setting, string.Join(',', new[] { today }.Concat(noted.Order(StringComparer.Ordinal))));
            return recorded;
        }
    }
}
