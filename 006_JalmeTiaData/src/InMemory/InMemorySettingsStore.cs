using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The settings held in memory: each section of the store settings carries its own version,
/// a save that changes a section edited since it was loaded is refused, and a section the
/// save did not change is kept as stored.
/// </summary>
public sealed class InMemorySettingsStore : ISettingsStore
{
    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<string, Guid> _versions = StoreSections.All.ToDictionary(s => s, _ => Guid.NewGuid());
    private readonly List<TaxSettingsSaved> _taxSaves = [];
    private JalmeTia.Core.Store.StoreSettings _store = SampleData.Store;

    /// <inheritdoc />
    public IReadOnlyList<TaxSettingsSaved> TaxSaves()
    {
        using var _ = _gate.EnterScope();
        return [.. _taxSaves];
    }

    /// <inheritdoc />
    public StoreSettings Store
    {
        get { using var _ = _gate.EnterScope(); return _store; }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            using var _ = _gate.EnterScope();
            // Setting Store saves against the current settings with no loaded versions, so it is
            // never refused as changed meanwhile.
            SaveStore(_store, value, null);
        }
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, Guid> StoreVersions()
    {
        using var _ = _gate.EnterScope();
        return new Dictionary<string, Guid>(_versions);
    }

    /// <inheritdoc />
    public IReadOnlyList<OverwrittenVersion> SaveStore(
        StoreSettings before, StoreSettings after, IReadOnlyDictionary<string, Guid>? loaded = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        using var _ = _gate.EnterScope();
        // Only the changed sections are checked and written; a section the save did not touch
        // keeps what is stored, even if it was edited since loading.
        var changed = StoreSections.Changed(before, after);
        var overwritten = new List<OverwrittenVersion>();
        // A section whose version moved since it was loaded gets a refused save, as the
        // database does, rather than its edits flung away.
        var stale = changed.FirstOrDefault(s =>
            loaded is not null && loaded.TryGetValue(s, out var version) && version != _versions[s]);
        if (stale is not null)
            // One place writes this message - the page shows it - not the store's
            // settings and its devices keeping words of their own.
            throw new ChangedMeanwhileException(ChangedMeanwhileException.Capital(StoreSections.Name(stale)));
        // Versions move only after every changed section has passed, so a refusal leaves all the
        // versions as they were.
        foreach (var section in changed) _versions[section] = Guid.NewGuid();
        // A tax save is logged with the register number of this station.
        if (changed.Contains("tax")) _taxSaves.Add(new TaxSettingsSaved(DateTimeOffset.Now, Station.RegisterNumber, after.Tax));
        _store = StoreSections.Take(_store, after, changed);
        // Here this list is always empty: a stale section is refused rather than overwritten.
        return overwritten;
    }

    /// <inheritdoc />
    public StationSettings Station { get; set; } = StationSettings.Default;

    /// <inheritdoc />
    public JalmeTia.Devices.Settings.DeviceConfiguration? Devices { get; set; } = JalmeTia.Devices.Settings.DeviceConfiguration.NotSetUp;
}
