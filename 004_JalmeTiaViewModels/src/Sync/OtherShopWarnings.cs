using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// Which other shops' registers seen on this network are still worth a warning: an account ignored
/// here stays ignored until Settings > Registers stops ignoring it, kept across restarts; one
/// dismissed is not warned about again until the program next opens.
/// </summary>
public sealed class OtherShopWarnings
{
    /// <summary>The local setting the ignored accounts are kept under, one JSON array.</summary>
    public const string SettingName = "other-shop-accounts-ignored";

    private readonly Action<string?> _save;
    private readonly List<string> _ignored = [];
    private readonly HashSet<string> _dismissed = new(StringComparer.Ordinal);

    /// <summary>The shell passes the local store, so an account ignored stays ignored after a restart.</summary>
    public OtherShopWarnings(Func<string?> load, Action<string?> save)
    {
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(save);
        _save = save;
        // A stored list this build cannot read is dropped: the warnings show again, nothing is lost.
        try
        {
            if (load() is { Length: > 0 } text)
                _ignored.AddRange(System.Text.Json.JsonSerializer.Deserialize<List<string>>(text)?.Where(c => c is { Length: > 0 }) ?? []);
        }
        catch (System.Text.Json.JsonException)
        {
            _ignored.Clear();
        }
    }

    /// <summary>The accounts ignored on this register, in the order they were ignored.</summary>
    public IReadOnlyList<string> Ignored => [.. _ignored];

    public bool IsIgnored(string customer) => _ignored.Contains(customer, StringComparer.Ordinal);

    /// <summary>The first sighting still worth a warning, its account neither ignored nor dismissed (the link
    /// gives the newest first); null when none is.</summary>
    public OtherShopSighting? Next(IReadOnlyList<OtherShopSighting> sightings)
    {
        ArgumentNullException.ThrowIfNull(sightings);
        return sightings.FirstOrDefault(s => !IsIgnored(s.Customer) && !_dismissed.Contains(s.Customer));
    }

    /// <summary>No warning about this account again on this register, until it is no longer ignored.</summary>
    public void Ignore(string customer)
    {
        ArgumentException.ThrowIfNullOrEmpty(customer);
        if (IsIgnored(customer)) return;
        _ignored.Add(customer);
        Save();
    }

    /// <summary>No warning about this account again until the program next opens.</summary>
    public void Dismiss(string customer)
    {
        ArgumentException.ThrowIfNullOrEmpty(customer);
        _dismissed.Add(customer);
    }

    /// <summary>The warning about this account shows again the next time one of its registers is seen.</summary>
    public void StopIgnoring(string customer)
    {
        if (_ignored.RemoveAll(c => string.Equals(c, customer, StringComparison.Ordinal)) > 0) Save();
    }

    /// <summary>An empty list is kept as no setting at all.</summary>
    private void Save() => _save(_ignored.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(_ignored));
}
