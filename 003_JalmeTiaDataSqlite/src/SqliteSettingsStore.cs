using System.Globalization;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Store and register settings, one log entry per saved section.
///
/// <para>Projecting a later section must not unproject an earlier one — there is no clear to
/// project, so a partial edit overrides only its own section and the rest keep the values
/// they already had (settings are a fold, not set-or-reset).</para>
/// </summary>
public sealed partial class SqliteSettingsStore : ISettingsStore
{
    private readonly PosDatabase _db;
    private readonly StoreSettings _defaultStore;
    private readonly DeviceConfiguration _defaultDevices;

    // The store settings folded from the head of each section, with the entry each head came from.
    private readonly Cached<(StoreSettings Store, Dictionary<string, Guid> Versions)> _store;

    /// <param name="db">The store database holding the settings log.</param>
    /// <param name="defaultStore">The settings a store that has saved nothing yet starts from.</param>
    /// <param name="defaultDevices">The device configuration a register that has saved none yet starts from.</param>
    public SqliteSettingsStore(PosDatabase db, StoreSettings defaultStore, DeviceConfiguration defaultDevices)
    {
        _db = db;
        _defaultStore = defaultStore;
        _defaultDevices = defaultDevices;
        // The cache folds every head whose key begins with "settings:"; Store and StoreVersions
        // both read this one snapshot.
        _store = new Cached<(StoreSettings Store, Dictionary<string, Guid> Versions)>(
            db, () => Read(db.Heads("settings:")));
    }

    /// <summary>Every saved version of the tax settings, oldest to newest, in one log trip.</summary>
    public IReadOnlyList<TaxSettingsSaved> TaxSaves()
    {
        return _db.Read(conn =>
        {
            using var command = conn.CreateCommand();
            // Ordering by lamport, station, seq gives the same order on every register for entries
            // that replicated.
            command.CommandText =
                "SELECT payload, recorded_at, station FROM entry " +
                "WHERE kind = $kind AND json_extract(payload, '$.section') = $section " +
                "ORDER BY lamport, station, seq;";
            command.Parameters.AddWithValue("$kind", "settings-section.saved");
            command.Parameters.AddWithValue("$section", "tax");
            var saves = new List<TaxSettingsSaved>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each save is laid over the defaults alone, not over earlier saves, so each item
                // shows that save's tax section as written.
                var tax = PayloadJson.Read<SettingsSectionPayload>(reader.GetString(0)).Over(_defaultStore).Tax;
                saves.Add(new TaxSettingsSaved(
                    DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                    reader.GetInt32(2),
                    tax));
            }
            return saves;
        });
    }

    /// <summary>
    /// The store's settings, folded from the heads of its sections over the defaults, with the
    /// entry each section's head came from.
    /// </summary>
    private (StoreSettings Store, Dictionary<string, Guid> Versions) Read(IEnumerable<RecordHead> heads)
    {
        var store = _defaultStore;
        var versions = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var head in heads)
        {
            var payload = PayloadJson.Read<SettingsSectionPayload>(head.Payload);
            // Heads are folded in the order given; a later head for the same section overwrites
            // both the value and its recorded version.
            store = payload.Over(store);
            versions[payload.Section] = head.EntryId;
        }

        return (store, versions);
    }

    /// <inheritdoc />
    public StoreSettings Store
    {
        get => _store.Value.Store;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The setter diffs against the current cached settings and passes no loaded versions,
            // so it never checks for saves by other registers.
            SaveStore(Store, value);
        }
    }

    /// <summary>The current head of every store section the device holds — sent back with the next
    /// save.</summary>
    public IReadOnlyDictionary<string, Guid> StoreVersions() => new Dictionary<string, Guid>(_store.Value.Versions);

    /// <summary>
    /// Writes the log entries for a store settings save: one entry per changed section; no entry is
    /// written for a section whose content did not change.
    /// </summary>
    /// <remarks>
    /// <paramref name="loaded"/>, when supplied, is the head of every section this device holds
    /// (<see cref="StoreVersions"/>); a changed section another register has since saved differently
    /// throws <see cref="ChangedMeanwhileException"/> before anything is written.
    /// </remarks>
    /// <returns>Always empty.</returns>
    public IReadOnlyList<OverwrittenVersion> SaveStore(StoreSettings before, StoreSettings after,
        IReadOnlyDictionary<string, Guid>? loaded = null) => SaveStore(before, after, loaded, by: null);

    /// <summary>As the overload above; the save also names who made the change, recorded on each
    /// section's entry.</summary>
    public IReadOnlyList<OverwrittenVersion> SaveStore(
        StoreSettings before, StoreSettings after, IReadOnlyDictionary<string, Guid>? loaded,
        ChangedBy? by)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changed = StoreSections.Changed(before, after);
        // Nothing changed means no write at all and no entry in the log.
        if (changed.Count == 0) return Array.Empty<OverwrittenVersion>();

        return _db.Write(ctx =>
        {
            // Every section is checked before anything is appended, so a section changed
            // meanwhile throws with nothing written.
            var pending = new List<(string Payload, string? Confirmed)>();
            foreach (var section in changed)
            {
                var payload = PayloadJson.Write(SettingsSectionPayload.From(after, section) with
                    { By = AuthorPayload.By(by), AdminPinEntered = AuthorPayload.Pin(by) });
                // The section as it was before this edit; it is compared against what is stored
                // now to tell whether someone else has saved since.
                var sealed_ = PayloadJson.Write(SettingsSectionPayload.From(before, section));
                switch (Since(ctx.Connection, ctx.Transaction, section, sealed_, loaded))
                {
                    case SinceLoaded.Same: pending.Add((payload, sealed_)); break;
                    case SinceLoaded.SealedAgain:
                        // Saved again since loaded: this save is merged over the current record
                        // and appended without a base.
                        var below = RecordMerging.Read(ctx.Connection, ctx.Transaction,
                            Projector.SettingsKey(section)).Payload;
                        // The current record and this edit are merged; null as the attested base
                        // marks the entry as written without one.
                        pending.Add((JalmeTia.Core.Sync.RecordMerge.KeepSealedAgain(
                            RecordMerging.ShapeOf(Projector.SettingsKey(section)),
                            sealed_, below, payload), null));
                        break;
                    case SinceLoaded.Changed: throw new ChangedMeanwhileException(
                        ChangedMeanwhileException.Capital(StoreSections.Name(section)));
                }
            }
            // Appends happen only after every section has passed, so a throw midway leaves the log
            // untouched.
            foreach (var (head, attested) in pending)
                ctx.AppendRecord("settings-section.saved", head, attested);
            return (IReadOnlyList<OverwrittenVersion>)Array.Empty<OverwrittenVersion>();
        });
    }

    /// <summary>
    /// The name of the first store section this save would change where another register has since
    /// saved a different version of it (per <paramref name="loaded"/>), or <c>null</c> if none would.
    /// Read-only — the guard check of <see cref="SaveStore"/> without the write.
    /// </summary>
    public string? Moved(StoreSettings before, StoreSettings after,
        IReadOnlyDictionary<string, Guid> loaded)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(loaded);

        var section = _db.Read(conn =>
            StoreSections.Changed(before, after).FirstOrDefault(section =>
                Since(conn, null, section, PayloadJson.Write(SettingsSectionPayload.From(before, section)), loaded)
                    == SinceLoaded.Changed));
        return section is null ? null : ChangedMeanwhileException.Capital(StoreSections.Name(section));
    }

    private enum SinceLoaded { Same, SealedAgain, Changed }

    // ---- this station's settings: written locally, never through the log ----

    /// <inheritdoc />
    public StationSettings Station
    {
        // With nothing saved yet, a register gets settings numbered after its own station, and a
        // default name.
        get => ReadLocal<StationSettings>("station") ?? new StationSettings(_db.Station, $"Register {_db.Station}");
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The settings travel with this database, which belongs to one register: another
            // register number cannot be written into it.
            if (value.RegisterNumber != _db.Station)
                throw new InvalidOperationException(
                    $"This database is register {_db.Station}'s; it cannot become register {value.RegisterNumber}.");
            WriteLocal("station", value);
        }
    }

    /// <inheritdoc />
    public DeviceConfiguration Devices
    {
        // The defaults are returned when nothing is saved, and they are not written back.
        get => ReadLocal<DeviceConfiguration>("devices") ?? _defaultDevices;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            WriteLocal("devices", value);
        }
    }

    private T? ReadLocal<T>(string key) where T : class
    {
        var text = _db.Read(conn => PosDatabase.Scalar(conn, null,
                "SELECT value FROM local_setting WHERE key = $k;",
                ("$k", key))
            as string);
        return text is null ? null : PayloadJson.Read<T>(text);
    }

    private void WriteLocal<T>(string key, T value)
    {
        // Upsert: the setting belongs to this register alone, so there is nothing to merge with
        // and last write wins.
        _db.Write(ctx => ctx.Exec(
            "INSERT INTO local_setting (key, value) VALUES ($k, $v) " +
            "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$k", key), ("$v", PayloadJson.Write(value))));
    }
}
