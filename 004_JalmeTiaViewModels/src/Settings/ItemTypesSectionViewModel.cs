using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;
using System.Text.RegularExpressions;

namespace JalmeTia.ViewModels.Settings;

public sealed partial class ItemTypesSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    private readonly IItemTypeRepository _types;
    private IReadOnlyList<ItemType> _before;
    private IReadOnlyDictionary<Guid, Guid> _versions;
    private readonly IReadOnlyList<Choice<string>> _taxCodes;
    private Func<string, string>? _treat;
    private readonly ActivityLog? _log;
    private readonly ISettingsStore? _settings;
    private readonly StoreSettings? _loadedStore;
    private RecordLease? _defaultLease;
    private AuthorizationResult? _by;

    private readonly RowLeases _leases;

    /// <summary>
    /// An unlock replaces the operator given to the constructor, so later saves are recorded under
    /// whoever unlocked.
    /// </summary>
    public override void UnlockedBy(AuthorizationResult auth) { base.UnlockedBy(auth); _by = auth; }

    private readonly IReadOnlyDictionary<string,Guid> _storeVersions = new Dictionary<string,Guid>();

    public ItemTypesSectionViewModel(
        IItemTypeRepository types, ActivityLog? log = null, AuthorizationResult? by = null,
        ISettingsStore? settings = null)
    {
        _types = types ?? throw new ArgumentNullException(nameof(types));
        _before = types.All();
        _versions = types.Versions();
        _log = log;
        _by = by;
        _settings = settings;
        _leases = new RowLeases(this);

        // The item type's Tax Code runs on the store's tax settings.
        if (settings is not null)
        {
            _loadedStore = settings.Store;
            _storeVersions = settings.StoreVersions();
            var choices = TaxCodeChoices(_loadedStore.Tax);
            // A code set by hand that the tax doesn't know is shown as itself,
            // and can be set back to the company's own.
            _taxCodes = [.. choices.Concat(_before
                .Select(t => t.TaxCategory).OfType<string>()
                .Where(c => !choices.Any(x => string.Equals(x.Value, c, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(c => new Choice<string>(c, ItemTypeRow.NotTheCompanys(c))))];
        }

        var rows = new System.Collections.ObjectModel.ObservableCollection<ItemTypeRow>();
        // Every loaded row is a saved type, so its code is fixed and Remove refuses it.
        foreach (var t in _before.Select(t => new ItemTypeRow(t, saved: true, _taxCodes)))
        { rows.Add(t); }
        Rows = rows;
        // The default comes from the store's saved value, not from any row.
        DefaultTypeId = _loadedStore?.DefaultItemType;
        foreach (var r in Rows)
        { Watch(r); }
        Selected = Rows.FirstOrDefault();

        DuplicateWarning = string.Join(" ",
           JalmeTia.Core.Sales.ItemType.Duplicates(_before).Select(d => d.Describe())
          .Concat(AliasList.Clashes(
                _before.Select(t => t.AsAliasOwner()), "item type")
                .Select(c => c.Describe())));

        AddCommand = new RelayCommand(Add, () => CanEdit);
        RemoveCommand = new RelayCommand(Remove,
            () => CanEdit && Selected is { CodeFixed: false } row && !_before.Any(b => b.Id == row.Id));
        // Making a type that is off the default is refused here, and it is refused again by
        // Validate.
        MakeDefaultCommand = new RelayCommand(MakeDefault, () => OffersDefault && DefaultEditable && Selected is { Active: true } && Selected.Id != DefaultTypeId);
        NoDefaultCommand = new RelayCommand(NoDefault, () => OffersDefault && DefaultEditable && DefaultTypeId != null);
        var keys = new List<RailAction>
        {
            new("Alt+A", "Add type", AddCommand) { Help = "Settings > Item types and tax: adds an item type - type its code and name and choose its Tax Code. Saved with Settings (Alt-S); a saved type is never deleted, only turned off." },
            new("Alt+R", "Remove (not saved yet)", RemoveCommand) { Help = "Settings > Item types and tax: takes back a type added with Alt-A and not saved yet - one added by mistake. A saved type is turned off (In use), never deleted: old sales carry its code." },
        };
        if (OffersDefault)
        {
            keys.Add(new("Alt+D", "Make it the default", MakeDefaultCommand) { Help = "Settings > Item types and tax: makes the highlighted type the default type - filled into the Type box of each new line; the cashier can change it. Not a type that is turned off." });
            keys.Add(new("Alt+N", "No default", NoDefaultCommand) { Help = "Settings > Item types and tax: no default type - the cashier types a Type on every line." });
        }
        Keys = keys;
        MarkDefault();
    }

    /// <summary>The Tax Codes a type card can choose from: the company's own
    /// list, under a first row that means "no code of its own - the default", so
    /// a type that goes with the default is stored as "let the company decide"
    /// rather than by copying today's code.</summary>
    public static IReadOnlyList<Choice<string>> TaxCodeChoices(TaxSettings tax)
    {
        ArgumentNullException.ThrowIfNull(tax);
        // The default's name is shown where it is in the list; otherwise the raw DefaultCategoryId
        // is shown.
        var fallback = tax.CategoryList.FirstOrDefault(c => c.Id == tax.DefaultCategoryId)?.Name
                       ?? tax.DefaultCategoryId;
        return [
            new(null, $"Company default ({fallback})"),
            .. tax.CategoryList.Select(c => new Choice<string>(c.Id, c.Name)),
        ];
    }

    /// <summary>Show what each type will actually charge - its own Tax Code, or the
    /// company's default where it has none - so the cashier sees before saving
    /// what will happen.</summary>
    public void ShowTreatments(Func<string, string> treat)
    {
        _treat = treat;
        foreach (var row in Rows)
        { row.Treatment = treat(row.SelectedTaxCode.Value); }
    }

    public IReadOnlyList<RailAction> Keys { get; }

    /// <summary>Whether this screen saves the company's default type.</summary>
    public bool OffersDefault => _settings is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DefaultText))]
    public partial Guid? DefaultTypeId { get; private set; }

    partial void OnDefaultTypeIdChanged(Guid? value) => MarkDefault();

    public IRelayCommand MakeDefaultCommand { get; }
    public IRelayCommand NoDefaultCommand { get; }

    /// <summary>Whether the default type may be changed now - only for a user who
    /// may edit, with the store record not held elsewhere at this moment.</summary>
    public bool DefaultEditable => CanEdit && _defaultLease?.IsHeldElsewhere != true;

    public string DefaultLeaseBanner => _defaultLease?.Banner ?? string.Empty;

    public string DefaultText
    {
        get
        {
            var defaultType = DefaultRow;
            if (defaultType is not null)
            {
                return !defaultType.Active
                    ? $"Default type: {ItemType.NormaliseCode(defaultType.Code)} {defaultType.Name.Trim()} is turned off, so it fills nothing in. Alt-D makes the highlighted type the default; Alt-N sets no default."
                    : $"Default type: {ItemType.NormaliseCode(defaultType.Code)} {defaultType.Name.Trim()} - filled in on each new line; the cashier can change it. Alt-D makes the highlighted type the default instead; Alt-N sets no default.";
            }
            return "Default type: none - the cashier types a Type on every line. Alt-D makes the highlighted type the default.";
        }
    }

    private ItemTypeRow? DefaultRow => DefaultTypeId is { } id ? Rows.FirstOrDefault(r => r.Id == id) : null;

    private void Watch(ItemTypeRow row) => row.PropertyChanged += (_, e) =>
    {
        switch (e.PropertyName)
        {
            // Code and name appear in DefaultText, and Active controls whether Alt-D is offered
            // for the highlighted row.
            case nameof(ItemTypeRow.Active) or nameof(ItemTypeRow.Code) or nameof(ItemTypeRow.Name):
                OnPropertyChanged(nameof(DefaultText));
                RefreshDefaultCommands();
                break;
            // Before ShowTreatments has run there is no function to work out a treatment, so a
            // change of code is ignored.
            case nameof(ItemTypeRow.SelectedTaxCode) when _treat is not null:
                // Changing the code changes what the type charges - say so on the
                // card rather than leaving the cashier to guess until they save.
                row.Treatment = _treat(row.SelectedTaxCode.Value);
                break;
        }
    };

    private void MarkDefault()
    { foreach (var r in Rows) { r.IsDefault = DefaultTypeId is { } id && r.Id == id; } OnPropertyChanged(nameof(DefaultText)); RefreshDefaultCommands(); }

    private void RefreshDefaultCommands()
    {
        AddCommand?.NotifyCanExecuteChanged();
        RemoveCommand?.NotifyCanExecuteChanged();
        MakeDefaultCommand?.NotifyCanExecuteChanged();
        NoDefaultCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(DefaultEditable));
    }

    protected override void OnLockedChanged() => RefreshDefaultCommands();

    public override string Title => "Item types";
    public override bool OnCards => true;

    /// <summary>Type codes, names, other names and Tax Codes.</summary>
    public override string SearchTerms => "item type code name tax code category in use default other names";

    public override RecordLease? ShownLease => _leases.Shown;

    // The part this screen owns: the whole list.
    public override bool ContentEditable => true;

    // The highlighted row holds a lease - taken when the settings screen is
    // shown, taken again each time the highlight moves.
    public override void ShownNow()
    {
        _leases.Active = true;
        LeaseSelected();
        // The default lease is opened once, on first showing, and is kept until ReleaseLeases
        // clears it.
        if (OffersDefault && _defaultLease is null && Leases is { } desk)
        {
            _defaultLease = new RecordLease(desk, LeaseKeys.Settings("item-types"), "the default type");
            // A change in who holds the store record changes DefaultEditable and the banner, so
            // both are re-announced.
            _defaultLease.PropertyChanged += (_, _) =>
            { OnPropertyChanged(nameof(DefaultLeaseBanner)); RefreshDefaultCommands(); };
            _defaultLease.Open();
            RefreshDefaultCommands();
        }
    }

    public override void ReleaseLeases()
    {
        _leases.ReleaseAll();
        _defaultLease?.Dispose();
        _defaultLease = null;
    }

    /// <summary>
    /// Only a saved row has a record to hold. For an unsaved row the key is null, so no row lease
    /// is held.
    /// </summary>
    private void LeaseSelected()
        => _leases.Highlight(
            Selected is { CodeFixed: true } ? LeaseKeys.ItemType(Selected.Id) : null,
            $"item type {Selected?.SavedCode}",
            LeaseChanged);

    public System.Collections.ObjectModel.ObservableCollection<ItemTypeRow> Rows { get; }
    [ObservableProperty] public partial ItemTypeRow? Selected { get; set; }

    partial void OnSelectedChanged(ItemTypeRow? value)
    { LeaseSelected(); RefreshDefaultCommands(); RemoveCommand?.NotifyCanExecuteChanged(); }

    public IRelayCommand AddCommand { get; }
    public IRelayCommand RemoveCommand { get; }
    public string DuplicateWarning { get; }

    /// <summary>Takes a Type back off the list. Only one that has never been
    /// saved - once it is in the file, old sales carry its code. A saved type is
    /// switched off with "In use" instead.</summary>
    private void Remove()
    {
        if (Selected is not { CodeFixed: false } row || _before.Any(b => b.Id == row.Id)) { return; }
        var at = Rows.IndexOf(row);
        Rows.Remove(row);
        // The next row down is selected, or the last if the removed one was at the end: removing
        // index 4 of 5 selects the new index 3.
        Selected = Rows.Count == 0 ? null : Rows[Math.Min(at, Rows.Count - 1)];
        // Clearing the default also runs MarkDefault through OnDefaultTypeIdChanged.
        if (DefaultTypeId == row.Id) { DefaultTypeId = null; }      // a taken-back default is no default
    }

    /// <summary>Adds an item type to the list and selects it. The code is
    /// "NEW" and a free number, for the cashier to replace; the new card
    /// takes the focus.</summary>
    private void Add()
    {
        var n = 1;
        // This takes the lowest free number, ignoring case: with NEW1 and NEW3 on the list the new
        // code is NEW2.
        while (Rows.Any(r => string.Equals(r.Code, $"NEW{n}", StringComparison.OrdinalIgnoreCase)))
        { n++; }
        var row = new ItemTypeRow(new ItemType($"NEW{n}", "New type", Active: true) { Id = Guid.CreateVersion7() },
            false, _taxCodes);
        Watch(row);
        // A new card shows its treatment at once only after ShowTreatments has supplied the
        // function.
        if (_treat is not null) { row.Treatment = _treat(row.SelectedTaxCode.Value); }
        // Only the newest card asks for the focus; clearing the others stops an older card from
        // taking it back.
        foreach (var r in Rows) { r.WantsFocus = false; }
        row.WantsFocus = true;
        Rows.Add(row);
        Selected = row;
    }

    public override IEnumerable<string> TypedText()
        => Rows.SelectMany(r => new[] { r.Code, r.Name, r.OtherNames });

    public override string Validate()
    {
        foreach (var r in Rows)
        {
            var code = ItemType.NormaliseCode(r.Code);
            // The saved and typed codes are compared in normalised form, so a change that
            // normalises to the same code is not treated as a new code.
            if (r.CodeFixed && code != ItemType.NormaliseCode(r.SavedCode))
            { return $"Item type {ItemType.NormaliseCode(r.SavedCode)}: the code is fixed once saved - old sales carry it. Add a new type instead."; }
            // The code is tested after NormaliseCode, so what is typed may differ from the pattern
            // as long as its normalised form is 1 to 6 letters or digits.
            if (!Regex.IsMatch(code, @"^[A-Z0-9]{1,6}$"))
            { return $"Item type \"{r.Code}\": a code is 1 to 6 letters or digits."; }
            if (string.IsNullOrWhiteSpace(r.Name)) { return $"Item type {code} needs a name."; }
        }
        // Only unsaved rows are tested against the others. A clash between saved codes is left to
        // ItemType.Problem and to the duplicate warning.
        if (Rows.FirstOrDefault(r => !r.CodeFixed && Rows.Any(o => !ReferenceEquals(o, r) && ItemType.NormaliseCode(o.Code) == ItemType.NormaliseCode(r.Code)))
            is { } bad)
        { return $"Two item types have the code {ItemType.NormaliseCode(bad.Code)}."; }
        // Problem is checked after the row checks, so a row error is always reported first.
        if (ItemType.Problem(_before, ItemType.ChangesFrom(_before, Rows.Select(r => r.ToType()))) is { } problem)
        { return problem; }
        // A default that was already turned off when loaded, and is left as it was, is let through.
        if (DefaultRow is { Active: false } off && (_before.FirstOrDefault(b => b.Id == off.Id)?.Active != false
                                      || DefaultTypeId != _loadedStore?.DefaultItemType))
        {
            return $"Item type {ItemType.NormaliseCode(off.Code)} is the default type, and it is turned off. Turn it back on, or choose another default (Alt-D) or none (Alt-N).";
        }

        return null;
    }

    /// <summary>
    /// The first check asks, for each type this screen changes, whether its stored version still
    /// matches the one read at load or after the last save; a mismatch names that type. Only if
    /// none moved does it check the store record, and only when the default was changed and may be
    /// edited here.
    /// </summary>
    public override string? Moved()
        => _types.Versions() is { } now
           && ItemType.ChangesFrom(_before, After())
               .FirstOrDefault(t => _versions.TryGetValue(t.Id, out var was) && now.TryGetValue(t.Id, out var is_) && was != is_) is { } changed
            ? $"Item type {changed.Code}"
            : _settings is not null && _loadedStore is not null
              && DefaultTypeId != _loadedStore.DefaultItemType && DefaultEditable
              ? MovedIn(_settings, _loadedStore, _loadedStore with { DefaultItemType = DefaultTypeId }, _storeVersions)
              : null;

    /// <summary>What the screen holds now: its cards, except that any one whose
    /// type is held elsewhere comes back as the saved one.</summary>
    private List<ItemType> After()
        => Rows.Select(r => _leases.HeldElsewhere(LeaseKeys.ItemType(r.Id))
            && _before.FirstOrDefault(b => b.Id == r.Id) is { } held ? held : r.ToType())
            .ToList();

    public override void Apply()
    {
        var after = After();
        var who = _by is null ? "unknown" : _by.AdminPinEntered
            ? $"{_by.Operator.Name}, admin PIN" : _by.Operator.Name;
        // The actor falls back to Author when no unlock result is held; the text for the log line
        // is worked out above, before the save.
        _types.Save(_before, after, _versions, ChangedBy.OfOrNull(_by ?? Author));
        // What is now in the file, and its new versions, are what the next save
        // is checked against - otherwise this would refuse its own work as "changed elsewhere".
        _before = _types.All();
        _versions = _types.Versions();
        RemoveCommand.NotifyCanExecuteChanged();
        // The default belongs to the store record, which has its own version -
        // this screen's save writes it separately, under that record's lease.
        if (_settings is not null && _loadedStore is not null
            && DefaultTypeId != _loadedStore.DefaultItemType && DefaultEditable)
        {
            By = who;
            SaveStore(_settings, _loadedStore, _loadedStore with { DefaultItemType = DefaultTypeId },
                _storeVersions);
            _log?.Write("Settings", $"default type set to {(DefaultRow is { } d ? ItemType.NormaliseCode(d.Code) : "none")} - by {who}");
        }
    }

    private void MakeDefault() => DefaultTypeId = Selected?.Id;
    private void NoDefault() => DefaultTypeId = null;
}
