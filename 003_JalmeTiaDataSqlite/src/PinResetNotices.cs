using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The startup say that a PIN reset happened: every reset this database records that has no say on this
/// station yet. A reset this station applied itself and that is held is not said again here, and a reset
/// said once isn't said twice; the record of what was said is per-station, so every station is told once
/// yet one station's noting doesn't hide a reset from a station that hasn't seen it.
/// </summary>
public sealed class PinResetNotices(SqliteUserRepository users, PosDatabase db, Action<string> record)
{
    /// <summary>The device setting the notices already given were noted under: the reset entry ids, comma-separated</summary>
    public const string Setting = "pin-resets-noted";

    private readonly Lock _gate = new();

    /// <summary>Says each PIN reset that hasn't been said yet and notes the reset entries it handled, so they aren't said again</summary>
    /// <returns>How many notices were given</returns>
    public int Notice()
    {
        // The read, the check and the save of the noted list happen under one lock, so two calls
        // at once cannot both say the same reset.
        lock (_gate)
        {
            var resets = users.PinResets();
            if (resets.Count == 0)
            {
                return 0;
            }
            // A missing setting reads as empty, and empty entries from stray commas are dropped,
            // so nothing is noted yet.
            var noted = (db.LocalSetting(Setting) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            var count = 0;
            foreach (var reset in resets)
            {
                var key = reset.EntryId.ToString("D");
                // A pending reset is left unnoted so it is looked at again on a later start, once
                // it has a verdict.
                if (noted.Contains(key) || reset.Verdict == ChangeVerdict.Pending)
                {
                    continue;
                }
                // A reset is skipped only when this station recorded it and it is held; one from
                // another station, or one of this station's own that was not held, is still said.
                if (reset.Station != db.Station || reset.Verdict != ChangeVerdict.Approved)
                {
                    // a reset this station applied itself was already said by the dialog at the time
                    record(reset.Describe());
                    count++;
                }
                // A reset is noted whether it was said or skipped, so it is never looked at twice.
                noted.Add(key);
            }
            // The ids are saved sorted, so the same set always saves as the same text.
            db.SaveLocalSetting(Setting, string.Join(',', noted.Order(StringComparer.Ordinal)));
            return count;
        }
    }
}
