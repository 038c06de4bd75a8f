using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Store;
using CoreTax = JalmeTia.Core.Tax;

namespace JalmeTia.ViewModels.Settings;

/// <summary>The store's sales tax: the state to collect and where in it the
/// tax is charged. The profile is law data from the catalog, never typed
/// here.</summary>
public sealed partial class TaxSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    private readonly JalmeTia.Data.ISettingsStore _store;

    /// <summary>What the settings file held when this opened; the base for
    /// every save, so nothing else on disk is overwritten.</summary>
    private readonly StoreSettings _loaded;
    private readonly IReadOnlyDictionary<string, Guid> _versions;
    private readonly CoreTax.TaxProfileCatalog _catalog;
    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset _stampAt;
    private bool _loading;

    public TaxSectionViewModel(JalmeTia.Data.ISettingsStore store,
        CoreTax.TaxProfileCatalog? catalog = null, Func<DateTimeOffset>? now = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _now = now ?? (() => DateTimeOffset.Now);
        // Taken once at construction so every Refresh preview builds a stamp with one steady
        // moment; Apply replaces it with the real save time.
        _stampAt = _now();
        _store = store;
        // Kept as loaded and never replaced: every save starts from it, and Build compares the
        // edited tax settings against its Tax to tell whether anything changed.
        _loaded = store.Store;
        _versions = store.StoreVersions();
        _catalog = catalog ?? CoreTax.TaxProfileCatalog.Builtin;
        // History reconstructed from the register's own change record: every
        // save that changed the state, its location or its zone, and for each
        // state what it was last changed to and when.
        IReadOnlyList<CoreTax.TaxRateChange> changes = CoreTax.TaxRateHistory.Changes(
            store.TaxSaves(), _catalog);
        // The history arrives oldest first; reversed here so the newest change is listed first.
        RateChanges = [.. changes.Reverse().Select(c => c.Describe())];
        LastChanged = CoreTax.TaxRateHistory.LastChangedByState(changes);
        var tax = store.Store.Tax;
        CoreTax.TaxProfile? stamp = LoadedStamp;
        // A stamped profile the catalog no longer holds is still offered, so the stored choice
        // stays selectable instead of falling back to the first state.
        IEnumerable<CoreTax.TaxProfile> shown = stamp is not null && _catalog.Find(stamp.Id) is null
            ? [stamp]
            : Enumerable.Empty<CoreTax.TaxProfile>();
        Profiles = [.. _catalog.Profiles.Concat(shown)
            .Select(p => new Choice<string>(p.Id, p.DisplayName))];

        // Offer the newer tax file a program update carries. Using it changes
        // nothing until the admin saves.
        Offer = CoreTax.TaxProfileUpdates.Offer(tax, _catalog);
        // Alt+T means "use the update" when an offer exists and "stamp now" otherwise; either way
        // it is disabled while the section is locked for editing.
        UseUpdateCommand = new RelayCommand(UseUpdate,
            () => (Offer is not null ? !UsingUpdate : CanStampNow && !StampingNow) && CanEdit);
        Keys = Offer is null
            ? CanStampNow
                ? [new JalmeTia.ViewModels.Infrastructure.RailAction(
                    "Alt+T", "Stamp the tax file in use", UseUpdateCommand)
                    {
                        Help = "Stamps the state tax file the register is using now " +
                            "into the settings, with your name, on Save (Alt+S) - so a " +
                            "later program update cannot change the rate until an admin " +
                            "applies its file here.",
                    }]
                : []
            : [new JalmeTia.ViewModels.Infrastructure.RailAction(
                "Alt+T", "Use the update's tax file", UseUpdateCommand,
                JalmeTia.ViewModels.Infrastructure.RailTone.Primary)
                {
                    Help = "Uses the newer state tax file a program update brought, in " +
                        "place of the one stamped in the settings; Save (Alt+S) stamps " +
                        "it, for every register, with who applied it. Until then nothing " +
                        "changes.",
                }];

        // Setting the selections fires the change handlers, which each call Refresh; the flag
        // holds those back so the preview is resolved once, after every field is loaded.
        _loading = true;
        AllowExemptSales = tax.AllowExemptSales;
        AllowUnverifiedProfile = tax.AllowUnverifiedProfile;
        // Ids are matched ignoring case; an id no longer listed falls back to the first entry
        // rather than leaving nothing selected.
        SelectedProfile = Profiles.FirstOrDefault(p => Same(p.Value, tax.ProfileId)) ?? Profiles.FirstOrDefault();
        SelectedLocation = Locations.FirstOrDefault(l => Same(l.Value, tax.LocationId)) ?? Locations.FirstOrDefault();
        SelectedZone = Zones.FirstOrDefault(z => Same(z.Value, tax.ZoneId)) ?? Zones.FirstOrDefault();
        _loading = false;
        Refresh();
    }

    public override string Title => "Tax";
    public override string SearchTerms =>
        "sales tax rate tax code category state location zone general merchandise exempt";

    /// <summary>The hotkeys this area owns; the shell installs exactly these
    /// while it is on screen.</summary>
    public IReadOnlyList<JalmeTia.ViewModels.Infrastructure.RailAction> Keys { get; }

    /// <summary>The build's profile when its tax file is newer than the one
    /// stamped in the settings; null when there is nothing to offer.</summary>
    public CoreTax.TaxProfileOffer? Offer { get; }
    public bool HasOffer => Offer is not null;
    public IRelayCommand UseUpdateCommand { get; }

    [ObservableProperty] public partial bool UsingUpdate { get; private set; }
    [ObservableProperty] public partial bool StampingNow { get; private set; }

    /// <summary>Whether the file in use can be stamped without an update: none
    /// is stamped yet and the catalog holds the one in use.</summary>
    private bool CanStampNow =>
        _loaded.Tax.Stamp is null && _catalog.Find(_loaded.Tax.ProfileId) is not null;

    /// <summary>The newer file the update brought, in public words: what is
    /// new and a line on what walking it away keeps.</summary>
    public IReadOnlyList<string> UpdateText
    {
        get
        {
            if (Offer is null) return [];
            if (UsingUpdate)
            {
                string note = $"Using the newer {Offer.Offered.Name} file{CoreTax.TaxProfileStamp.Checked(Offer.Offered)} below. " +
                    "Save (Alt+S) stamps it for every register, with your name; close without saving to keep the one in use.";
                return [note, .. Offer.Changes];
            }
            return [Offer.Headline, .. Offer.Changes,
                "It is not in use: nothing changes until an admin presses Alt+T and saves."];
        }
    }

    /// <summary>Which tax file is stamped into the settings, by whom and
    /// when: what a later program update must not silently change.</summary>
    public string StampText
    {
        get
        {
            CoreTax.TaxProfileStamp? stamp = _loaded.Tax.Stamp;
            // Both are checked because a stamp naming another state than the profile id does not
            // count as the one in use.
            if (LoadedStamp is not null && stamp is not null)
                return $"In use: {stamp.Describe()}. A program update does not change it: " +
                    "a newer file is offered here first.";
            return StampingNow
                ? "The state's tax file in use will be stamped into the settings, with " +
                    "your name, when you save (Alt+S)."
                : "The state's tax file in use has not been stamped into the settings " +
                    "yet. Alt+T stamps it - and so does saving a change here - so a later " +
                    "program update cannot change the rate until an admin applies its file here.";
        }
    }

    private CoreTax.TaxProfile? LoadedStamp
    {
        get
        {
            CoreTax.TaxProfile? stamped = _loaded.Tax.Stamp?.Read;
            // A stamp is honoured only while it names the same state as the saved profile id;
            // otherwise it yields null and the catalog is used.
            return stamped is not null && Same(stamped.Id, _loaded.Tax.ProfileId) ? stamped : null;
        }
    }

    /// <summary>The file this settings edit is for: the stamped one while the
    /// state it names is still the one the form holds, until the admin uses
    /// the update. Outside that, the ordinary catalog lookup.</summary>
    private CoreTax.TaxProfile? Effective(string? id)
    {
        CoreTax.TaxProfile? current = LoadedStamp;
        // Once the update is used, the catalog's newer file replaces the stamped one for the state
        // it names.
        return current is not null && Same(current.Id, id) && !UsingUpdate
            ? current
            : _catalog.Find(id);
    }

    private void UseUpdate()
    {
        if (Offer is null)
        {
            // With no offer the command only opts in to stamping; the actual stamp is made by
            // Save.
            StampingNow = CanStampNow;
            UseUpdateCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(StampText));
            return;
        }
        // Applying twice would repopulate the lists again and drop the admin's location and zone.
        if (UsingUpdate) return;
        // Captured before the profile handler resets the location and zone to the first entries,
        // so they can be restored by id if the new file still has them.
        string? location = SelectedLocation?.Value;
        string? zone = SelectedZone?.Value;
        UsingUpdate = true;
        UseUpdateCommand.NotifyCanExecuteChanged();
        // The profile changed underneath: repopulate the places and tax it
        // now speaks and follow them, as picking a different state would.
        OnSelectedProfileChanged(SelectedProfile);
        SelectedLocation = Locations.FirstOrDefault(l => Same(l.Value, location)) ?? Locations.FirstOrDefault();
        SelectedZone = Zones.FirstOrDefault(z => Same(z.Value, zone)) ?? Zones.FirstOrDefault();
        Refresh();
        OnPropertyChanged(nameof(UpdateText));
    }

    /// <summary>The same section open in two windows must not overwrite
    /// itself, so it leases like the rest.</summary>
    protected override string? LeaseSection => "tax";

    public IReadOnlyList<Choice<string>> Profiles { get; }

    /// <summary>Places published for the chosen state.</summary>
    public ObservableCollection<Choice<string>> Locations { get; } = [];
    public ObservableCollection<Choice<string>> Zones { get; } = [];

    [ObservableProperty] public partial Choice<string>? SelectedProfile { get; set; }
    [ObservableProperty] public partial Choice<string>? SelectedLocation { get; set; }
    [ObservableProperty] public partial Choice<string>? SelectedZone { get; set; }

    [ObservableProperty] public partial bool AllowExemptSales { get; set; }
    [ObservableProperty] public partial bool AllowUnverifiedProfile { get; set; }

    [ObservableProperty] public partial CoreTax.TaxSetup Preview { get; private set; }

    public string RateText => Preview.Profile.NoSalesTax
        ? "No sales tax"
        : Preview.LocationRates.Count == 0
            ? "-"
            : Percent(Preview.LocationRatePercent) + "%  (" +
              string.Join(" + ", Preview.LocationRates.Select(r => r.AuthorityName + " " + Percent(r.Percent) + "%")) + ")";

    public ObservableCollection<TaxCategoryRow> Categories { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];
    /// <summary>The recorded changes of state, location or zone, newest
    /// first; read-only.</summary>
    public IReadOnlyList<string> RateChanges { get; }
    public IReadOnlyList<string> LastChanged { get; }

    /// <summary>The history in words, or the honest statement that there is
    /// none on record yet.</summary>
    public string RateChangesNote => RateChanges.Count == 0
        ? "No rate changes recorded yet: the store's state, location and zone have " +
            "not been saved since the register began keeping them."
        : "Who changed the state or location is not recorded - only when, and on " +
            "which register; a stamped state file names who stamped it.";

    public string ProfileStatus => Preview.Profile.Verified
        ? "Verified against the state's tax site" +
          (Preview.Profile.Checked is { } c ? ", checked " + c.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + "."
        : "NOT VERIFIED. This profile's rates and rules have not been checked against the state's own tax "
          + "site. It cannot ring up real sales unless the override below is on - and it should not be, "
          + "outside a test.";

    public bool IsUnverified => !Preview.Profile.Verified;
    public string ProblemText => Preview.Problem ?? string.Empty;
    public string RoundingText => Preview.Profile.Rounding switch
    {
        CoreTax.TaxRounding.PerLine => "Tax is rounded on each line.",
        CoreTax.TaxRounding.BracketTable => "Tax comes from the state's published tax table, per authority, on the sale's taxable total.",
        _ => "Tax is worked out on the sale's taxable total and rounded once.",
    };

    public IReadOnlyList<string> Todo => Preview.Profile.Todo ?? [];

    /// <summary>Read what is on screen; nothing saved.</summary>
    public CoreTax.TaxSettings Build()
    {
        string profileId = SelectedProfile?.Value ?? string.Empty;
        var chosen = _loaded.Tax with
        {
            ProfileId = profileId,
            LocationId = SelectedLocation?.Value ?? string.Empty,
            ZoneId = SelectedZone?.Value,
            AllowExemptSales = AllowExemptSales,
            AllowUnverifiedProfile = AllowUnverifiedProfile,
        };
        // Comparing records by value: any edited field makes this a change, which stamps the file
        // even without opting in.
        return chosen with { Stamp = StampFor(profileId, chosen != _loaded.Tax) };
    }

    /// <summary>The stamp to carry: what the loaded settings hold when nothing
    /// here changed the file in use; otherwise the profile the admin applies
    /// through Use the update, or the one just chosen from the register's own
    /// catalog. Null leaves the settings unstamped.</summary>
    private CoreTax.TaxProfileStamp? StampFor(string id, bool changed)
    {
        bool sameState = Same(id, _loaded.Tax.ProfileId);
        // The held stamp is kept while it still matches, or when the catalog cannot supply a
        // replacement for this state.
        if (sameState && !UsingUpdate && _loaded.Tax.Stamp is { } held
            && (LoadedStamp is not null || _catalog.Find(id) is null))
            return held;
        // Stamping happens when an admin opts in: the file in use is the one
        // the register has already been charging with, and saving that keeps
        // a later program update from silently moving the rate. Saving a
        // change stamps it as before.
        if (sameState && _loaded.Tax.Stamp is null && !changed && !StampingNow) return null;
        CoreTax.TaxProfile? profile = _catalog.Find(id);
        // A profile the catalog lacks cannot be stamped, so the settings are left unstamped.
        if (profile is null) return null;
        CoreTax.TaxStampReason reason = !sameState ? CoreTax.TaxStampReason.Chosen
            : UsingUpdate ? CoreTax.TaxStampReason.FromUpdate
            : _loaded.Tax.Stamp is null ? CoreTax.TaxStampReason.FirstStamp
            : CoreTax.TaxStampReason.Chosen;
        return CoreTax.TaxProfileStamp.Of(profile, _stampAt, By, reason);
    }

    public override string? Validate()
    {
        string? problem = Preview.Problem;
        return problem is null ? null : "Tax: " + problem;
    }

    protected override void OnLockedChanged() => UseUpdateCommand.NotifyCanExecuteChanged();

    public override string? Moved() => MovedByApply();

    public override void Apply()
    {
        // Moment recorded, not assumed, and never before the admin saves:
        // discarding the change undoes the stamping with it.
        _stampAt = _now();
        CoreTax.TaxSettings settings = Build();
        SaveStore(_store, _loaded, _loaded with { Tax = settings }, _versions);
        // A new stamp is recorded in the activity log.
        var stamp = settings.Stamp;
        // Reference comparison: StampFor hands back the held instance when it is kept, so only a
        // newly built stamp is logged.
        if (stamp is not null && !ReferenceEquals(stamp, _loaded.Tax.Stamp))
            Log?.Write("Settings", $"tax: stamped {stamp.Describe()} ({stamp.Reason})");
    }

    /// <summary>What a sale in this state charges for each category, after the
    /// profile's rules.</summary>
    public string Treat(string category) =>
        Preview.Treat(category, new CoreTax.TaxLineFacts(1, 0m, 0m)).Text;

    private void Refresh()
    {
        if (_loading) return;
        Preview = CoreTax.TaxSetup.Resolve(Build(), _catalog);
        OnPropertyChanged(nameof(UpdateText));
        Categories.Clear();
        foreach (CoreTax.TaxCategory category in Preview.Categories)
        {
            CoreTax.TaxCategoryRule? rule = Preview.Profile.Rule(category.Id);
            string note = Preview.Treat(category.Id, new CoreTax.TaxLineFacts(1, 0m, 0m)).Text;
            Categories.Add(new TaxCategoryRow(category.Name, note,
                !Preview.Profile.NoSalesTax && (rule is null || rule.Status == CoreTax.TaxDataStatus.Verify)));
        }
        Warnings.Clear();
        foreach (string warning in Preview.Warnings) Warnings.Add(warning);
        foreach (string property in new[] { nameof(RateText), nameof(ProfileStatus), nameof(IsUnverified), nameof(ProblemText), nameof(RoundingText), nameof(Todo) })
            OnPropertyChanged(property);
    }

    private static string Percent(decimal value) => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// All id comparisons here ignore case so catalog and saved ids written in different case still
    /// match.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    partial void OnSelectedProfileChanged(Choice<string>? value)
    {
        CoreTax.TaxProfile? profile = Effective(value?.Value);
        Locations.Clear();
        foreach (CoreTax.TaxLocation location in profile?.Locations ?? [])
            Locations.Add(new Choice<string>(location.Id, location.Name));
        // Selecting the first location triggers its handler, which rebuilds the zones and
        // refreshes.
        SelectedLocation = Locations.FirstOrDefault();
    }

    partial void OnSelectedLocationChanged(Choice<string>? value)
    {
        CoreTax.TaxLocation? location = Effective(SelectedProfile?.Value)?.Location(value?.Value);
        Zones.Clear();
        // The "no zone" entry, with a null id, is always first, so resetting to index 0 clears the
        // zone.
        Zones.Add(new Choice<string>(null, "Not in a zone"));
        foreach (CoreTax.TaxZone zone in location?.ZoneList ?? [])
            Zones.Add(new Choice<string>(zone.Id, zone.Name));
        SelectedZone = Zones[0];
        Refresh();
    }

    partial void OnSelectedZoneChanged(Choice<string>? value) => Refresh();
    partial void OnAllowExemptSalesChanged(bool value) => Refresh();
    partial void OnAllowUnverifiedProfileChanged(bool value) => Refresh();
}
