using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Settings > Booths/Stands: the booths, each with its rent a month and the vendors who have had it.
/// Adding a booth is <see cref="AddCommand"/>; moving a vendor in is <see cref="MoveInCommand"/>;
/// moving one out is <see cref="MoveOutCommand"/>. <see cref="Apply"/> saves the booths as edited.
/// </summary>
public sealed partial class BoothsSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    private readonly BoothBook _book;
    private BoothList _before;
    private readonly IDealerRepository _dealers;
    private readonly IDialogService? _dialogs;
    private AuthorizationResult? _by;
    private readonly DateOnly _today;

    public override void UnlockedBy(AuthorizationResult? auth)
    {
        base.UnlockedBy(auth);
        _by = auth;
    }

    /// <summary>
    /// The orders the booths can be shown in - the drop-down beside the header.
    /// </summary>
    public IReadOnlyList<Choice<BoothSort>> Sorts { get; } =
    [
        new(BoothSort.Booth, "By booth"),
        new(BoothSort.Dealer, "By vendor"),
        new(BoothSort.Status, "By status"),
    ];

    public BoothsSectionViewModel(IBoothRepository booths, IDealerRepository dealers, IClock clock,
        ActivityLog? log = null, AuthorizationResult? by = null, IDialogService? dialogs = null)
    {
        ArgumentNullException.ThrowIfNull(booths);
        ArgumentNullException.ThrowIfNull(dealers);
        ArgumentNullException.ThrowIfNull(clock);
        _book = new BoothBook(booths, dealers, log);
        _leases = new RowLeases(this);
        _dealers = dealers;
        _dialogs = dialogs;
        _by = by;
        // The business date is fixed when the section opens. Moves and the free-today filter use
        // it even if the section stays open past midnight.
        _today = BusinessDate.Today(clock);
        _before = booths.Current();
        var rows = new ObservableCollection<BoothRow>();
        // Each booth's tenancies are handed over in move-in order.
        foreach (var row in _before.Booths.Select(b => NewRow(b,
            _before.Tenancies.Where(t => t.BoothId == b.Id).OrderBy(t => t.MoveIn))))
        {
            rows.Add(row);
        }
        Rows = rows;
        // Worked out once from the list as loaded; it does not follow edits made in the grid.
        DuplicateWarning = string.Join(" ", _before.Duplicates().Select(d => d.Describe()));
        foreach (var row in Rows)
        {
            row.PropertyChanged += OnRowChanged;
        }
        AddCommand = new RelayCommand(Add);
        MoveInCommand = new RelayCommand(MoveIn, () => Selected is not null && LeaseEditable);
        MoveOutCommand = new RelayCommand(MoveOut,
            () => Selected?.SelectedTenancy is { MoveOutText: "" } && LeaseEditable);
        RemoveCommand = new RelayCommand(Remove,
            () => Selected is { IsNew: true } row && !_before.Booths.Any(b => b.Id == row.Id));
        SortByCommand = new RelayCommand<string>(SortByColumn);
        _sortKeys =
        [
            new(new RailAction("F5", "Sort by booth", new RelayCommand(() => Sort = BoothSort.Booth))
            {
                Help = "Settings > Booths/Stands: lists the booths in booth order.",
            }),
            new(new RailAction("F6", "Sort by vendor", new RelayCommand(() => Sort = BoothSort.Dealer))
            {
                Help = "Settings > Booths/Stands: lists the booths by vendor, so a vendor's booths sit"
                    + " together, with how many they have and their rent a month. Booths nobody has come last.",
            }),
            new(new RailAction("F7", "Sort by status", new RelayCommand(() => Sort = BoothSort.Status))
            {
                Help = "Settings > Booths/Stands: lists the free booths first, then the rented ones, then"
                    + " the closed ones.",
            }),
        ];
        _filterKeys =
        [
            new(new RailAction("F8", "Show all", new RelayCommand(() => Filter = BoothFilter.All))
            {
                Help = "Settings > Booths/Stands: shows every booth.",
            }),
            new(new RailAction("F9", "Show free", new RelayCommand(() => Filter = BoothFilter.Free))
            {
                Help = "Settings > Booths/Stands: shows only the booths that are free today.",
            }),
            new(new RailAction("F3", "One vendor", new AsyncRelayCommand(PickDealerAsync, () => _dialogs is not null),
                RailTone.Normal, true)
            {
                Help = "Settings > Booths/Stands: pick a vendor (type their code or name) to show only their"
                    + " booths, with how many and their rent a month.",
            }),
        ];
        var actions = new List<RailAction>();
        actions.AddRange(_sortKeys.Select(k => k.Action));
        actions.AddRange(_filterKeys.Select(k => k.Action));
        actions.Add(new("Alt+A", "Add booth", AddCommand, RailTone.Normal, true) {
            Help = "Settings > Booths/Stands: adds a booth - type its code and monthly rent. Saved with"
                + " Settings (Alt-S)." });
        actions.Add(new("Alt+T", "Move a vendor in", MoveInCommand, RailTone.Normal, true) {
            Help = "Settings > Booths/Stands: rents the highlighted booth to a vendor from today - type"
                + " their code, and change the day if it was another. Refused for a closed booth or one"
                + " somebody has." });
        actions.Add(new("Alt+O", "Move out", MoveOutCommand, RailTone.Normal, true) {
            Help = "Settings > Booths/Stands: ends the highlighted rental today - the last day the vendor"
                + " has the booth, charged as the rent run counts it. Change the day if it was another;"
                + " the booth shows as free the day after." });
        actions.Add(new("Alt+R", "Remove (not saved yet)", RemoveCommand, RailTone.Normal, true) {
            Help = "Settings > Booths/Stands: takes back a booth added with Alt-A and not saved yet - one"
                + " added by mistake. A saved booth is closed (Open for rent off), never deleted." });
        Keys = [.. actions];
        Shown = [];
        Refresh();
        Selected = Shown.FirstOrDefault();
    }

    public override string Title => "Booths/Stands";
    public override bool OnCards => true;
    public override string SearchTerms => "booth stand rent dealer";
    public override RecordLease ShownLease => _leases.Shown;
    public override bool ContentEditable => true;

    public override void ShownNow()
    {
        // Turned on before leasing, so the highlighted booth is leased as soon as the section is
        // shown.
        _leases.Active = true;
        LeaseSelected();
    }

    public override void ReleaseLeases() => _leases.ReleaseAll();

    // The booth selected in the table - leased only while it is a booth that already exists.
    private void LeaseSelected() => _leases.Highlight(
        Selected is { } row && _before.Booths.Any(b => b.Id == row.Id) ? LeaseKeys.Booth(row.Id) : null,
        "booth " + Selected?.CodeText,
        () =>
        {
            // Runs when the lease state changes, so the move commands, which depend on
            // LeaseEditable, are re-evaluated.
            LeaseChanged();
            MoveInCommand?.NotifyCanExecuteChanged();
            MoveOutCommand?.NotifyCanExecuteChanged();
        });
    private readonly RowLeases _leases;

    /// <summary>Every booth, shown or not.</summary>
    public ObservableCollection<BoothRow> Rows { get; }
    /// <summary>The rows on show - the Rows the current sort and filter leave in.</summary>
    public ObservableCollection<BoothRow> Shown { get; }

    [ObservableProperty]
    private BoothRow? _selected;

    partial void OnSelectedChanged(BoothRow? value)
    {
        LeaseSelected();
        MoveInCommand?.NotifyCanExecuteChanged();
        MoveOutCommand?.NotifyCanExecuteChanged();
        RemoveCommand?.NotifyCanExecuteChanged();
    }

    private string _message = "";

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    /// <summary>The booth list's duplicates, described - shown above the grid.</summary>
    public string DuplicateWarning { get; }

    /// <summary>The order being asked for - the combo beside the header and F5 to F7.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortText))]
    [NotifyPropertyChangedFor(nameof(SortedColumn))]
    [NotifyPropertyChangedFor(nameof(SelectedSort))]
    [NotifyPropertyChangedFor(nameof(ShowingParts))]
    [NotifyPropertyChangedFor(nameof(GroupBy))]
    private BoothSort _sort = BoothSort.Booth;

    partial void OnSortChanged(BoothSort value) => Refresh();

    /// <summary>The rows being asked for - the combo beside the header, F8, F9 and F3.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilterText))]
    [NotifyPropertyChangedFor(nameof(Shows))]
    [NotifyPropertyChangedFor(nameof(SelectedShow))]
    [NotifyPropertyChangedFor(nameof(ShowingParts))]
    private BoothFilter _filter = BoothFilter.All;

    partial void OnFilterChanged(BoothFilter value) => Refresh();

    /// <summary>Whichever choice Sort is at.</summary>
    public Choice<BoothSort> SelectedSort
    {
        get => Sorts.First(c => c.Value == Sort);
        // Ignores null and the current value, so binding the combo back does not refresh the
        // listing again.
        set { if (value is not null && value.Value != Sort) Sort = value.Value; }
    }

    /// <summary>The rows to show - "Every booth" and "Free today" always, a dealer's booths only
    /// while that dealer is being shown.</summary>
    public IReadOnlyList<Choice<BoothFilter>> Shows =>
    [
        new(BoothFilter.All, "Every booth"),
        new(BoothFilter.Free, "Free today"),
        .. Filter.Kind == BoothFilterKind.Dealer
            ? new[] { new Choice<BoothFilter>(Filter, Name(Filter.DealerCode) + "'s booths") }
            : Array.Empty<Choice<BoothFilter>>(),
    ];

    /// <summary>Whichever choice Filter is at.</summary>
    public Choice<BoothFilter> SelectedShow
    {
        get => Shows.First(c => c.Value == Filter);
        set { if (value is not null && value.Value != Filter) Filter = value.Value; }
    }

    /// <summary>What the panel's first line lists - the sort, and the rows shown.</summary>
    public IReadOnlyList<string> ShowingParts => [SelectedSort.Label, SelectedShow.Label];

    /// <summary>The row property the listing is grouped by - none when sorted by booth.</summary>
    public string GroupBy => Sort switch
    {
        BoothSort.Dealer => nameof(BoothRow.VendorGroup),
        BoothSort.Status => nameof(BoothRow.StateGroup),
        _ => "",
    };

    public IReadOnlyList<BoothViewKey> SortKeys => _sortKeys;
    public IReadOnlyList<BoothViewKey> FilterKeys => _filterKeys;
    private readonly BoothViewKey[] _sortKeys;
    private readonly BoothViewKey[] _filterKeys;

    /// <summary>Keys Settings shows on its rail while this section is the chosen one.</summary>
    public IReadOnlyList<RailAction> Keys { get; }

    /// <summary>The keys shown while this section's grid is being corrected - Keys without the
    /// sort and the rows shown.</summary>
    public IReadOnlyList<RailAction> EditKeys
    {
        get
        {
            var keys = new List<RailAction>();
            // Relies on Keys starting with the sort keys and then the filter keys, in the order
            // they are added in the constructor; whatever follows is the edit keys.
            keys.AddRange(Keys.Skip(_sortKeys.Length + _filterKeys.Length));
            return [.. keys];
        }
    }

    /// <summary>Adds a booth, ready to be named and rented out.</summary>
    public IRelayCommand AddCommand { get; }
    /// <summary>Rents the Selected booth to a dealer from today.</summary>
    public IRelayCommand MoveInCommand { get; }
    /// <summary>Ends the Selected booth's rental today.</summary>
    public IRelayCommand MoveOutCommand { get; }
    /// <summary>Takes back a new booth - one added with Alt-A and not yet saved.</summary>
    public IRelayCommand RemoveCommand { get; }
    /// <summary>Asks for the order a column header names.</summary>
    public IRelayCommand<string> SortByCommand { get; }

    /// <summary>Which order the listing is in - the header names it.</summary>
    public string SortedColumn => Sort.ToString();

    /// <summary>Names the sort in effect.</summary>
    public string SortText => Sort switch
    {
        BoothSort.Dealer => "Sorted by vendor - each vendor's booths together",
        BoothSort.Status => "Sorted by status - free first",
        _ => "Sorted by booth",
    };

    /// <summary>Names the rows in effect.</summary>
    public string FilterText => Filter.Kind switch
    {
        BoothFilterKind.Free => "Showing free booths",
        BoothFilterKind.Dealer => "Showing " + Name(Filter.DealerCode!) + "'s booths",
        _ => "Showing every booth",
    };

    public string SummaryText
    {
        get
        {
            // Counts every row, whatever the filter hides.
            var onDays = Rows.Select(r => r.Status).ToList();
            var text = BoothBoard.Summarise(onDays).ToString();
            if (Filter.Kind == BoothFilterKind.Dealer)
            {
                // The dealer being shown: how many booths they have and their rent.
                var mine = BoothBoard.ByDealer(onDays).GetValueOrDefault(Filter.DealerCode!)
                    ?? new DealerBooths(Filter.DealerCode!, 0, 0);
                text += $". {Name(Filter.DealerCode!)}: {mine}";
            }
            return text;
        }
    }

    /// <summary>
    /// Shows one vendor's booths, sorted by vendor.
    /// </summary>
    public void ShowDealer(string dealerCode)
    {
        Filter = BoothFilter.ForDealer(dealerCode);
        // Set after the filter so the final Refresh lists the vendor's booths together.
        Sort = BoothSort.Dealer;  // the vendor's booths sitting together is what the listing is for
        // Refresh has already picked a row, but this makes the first shown row the selection.
        Selected = Shown.FirstOrDefault();
    }

    /// <summary>
    /// Takes back the Selected booth if it is a brand-new row, one added with Alt-A and not yet
    /// saved: the grid row is removed, and nothing is written. A saved booth is closed through
    /// Open for rent, never deleted.
    /// </summary>
    private void Remove()
    {
        var row = Selected;
        if (row is null || !row.IsNew || _before.Booths.Any(b => b.Id == row.Id))
        {
            return;
        }
        // Unhooked before removal so the dropped row no longer refreshes the summary.
        row.PropertyChanged -= OnRowChanged;
        Rows.Remove(row);
        Refresh();
        Selected = Shown.FirstOrDefault();
        Message = "The new booth was removed; it was never saved.";
    }

    /// <summary>
    /// Rebuilds the listing under the options in force: the rows, in their order, down to the
    /// ones the filter keeps - and, alongside them, the occupancy line that counts them.
    /// </summary>
    public void Refresh()
    {
        var selected = Selected;
        // Filters first and then sorts, so only the matching rows are ordered.
        var shown = BoothBoard.Sort(Rows.Where(r => Filter.Matches(r.Status)), r => r.Status, Sort);
        Shown.Clear();
        foreach (var row in shown)
        {
            Shown.Add(row);
        }
        // Each vendor's booths are counted over every row, not only the ones shown.
        var byDealer = BoothBoard.ByDealer(Rows.Select(r => r.Status));
        // A listing by vendor, or of one vendor, notes the totals on the first row shown of each
        // vendor with more than one booth.
        var grouped = Sort == BoothSort.Dealer || Filter.Kind == BoothFilterKind.Dealer;
        // Uses the dealer code comparer, so a vendor whose code is written two ways still gets
        // only one note.
        var named = new HashSet<string>(Dealer.CodeComparer);
        foreach (var row in Rows)
        {
            row.GroupNote = "";  // cleared first - a row a listing stopped naming must not keep the note
        }
        foreach (var row in Shown)
        {
            if (grouped && row.Status.DealerCode is { } code
                && byDealer.TryGetValue(code, out var mine) && mine.Booths > 1 && named.Add(code))
            {
                row.GroupNote = mine.ToString();
            }
        }
        foreach (var key in _sortKeys)
        {
            // The current sort key is found by its label, so this text must match the "Sort by
            // ..." labels given to the F5 to F7 actions.
            key.IsCurrent = key.Action.Label == "Sort by " + Sort switch
            {
                BoothSort.Dealer => "vendor",
                BoothSort.Status => "status",
                _ => "booth",
            };
        }
        // These indices follow the order _filterKeys is built in (F8, F9, F3); reordering that
        // array means changing them too.
        _filterKeys[0].IsCurrent = Filter.Kind == BoothFilterKind.All;
        _filterKeys[1].IsCurrent = Filter.Kind == BoothFilterKind.Free;
        _filterKeys[2].IsCurrent = Filter.Kind == BoothFilterKind.Dealer;
        // Keeps the selection while its row is still shown; otherwise the first shown row, or null
        // when nothing is shown.
        Selected = selected is not null && Shown.Contains(selected) ? selected : Shown.FirstOrDefault();
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>A column header asked for - the name is BoothSort's, as the bound header passes it.</summary>
    private void SortByColumn(string? column)
    {
        // A header name that is not a BoothSort is ignored.
        if (Enum.TryParse<BoothSort>(column, out var sort))
        {
            Sort = sort;
        }
    }

    /// <summary>
    /// F3: asks for a vendor's code (or part of their name) and shows only their booths - the
    /// lookup lists Code, Vendor and Booths today. Not available without a dialog service.
    /// </summary>
    private async Task PickDealerAsync()
    {
        var lookup = new LookupViewModel("Show one vendor's booths",
            ("Code", "Vendor", "Booths today"),
            q => _dealers.Search(q).Select(d => new LookupRow(d.Code, d.Code, d.Name,
                string.Join(", ", Rows.Where(r => Dealer.CodeComparer.Equals(r.Status.DealerCode, d.Code))
                    .Select(r => r.CodeText)), !d.Active)),
            "");
        // The F3 command can only run when a dialog service was given, so _dialogs is set here. A
        // cancelled lookup, or one with no code chosen, leaves the filter as it is.
        if (await _dialogs!.ShowAsync(lookup) && lookup.SelectedValue is string dealerCode)
        {
            Filter = BoothFilter.ForDealer(dealerCode);
        }
    }

    /// <summary>Builds a grid row from the booth and its tenancies.</summary>
    private BoothRow NewRow(Booth booth, IEnumerable<BoothTenancy> tenancies, bool isNew = false)
        => new(booth, tenancies, _today, Name) { IsNew = isNew };

    /// <summary>A dealer's "code name", or the code alone if not listed.</summary>
    private string Name(string code)
    {
        // A code the repository does not find is shown alone.
        var dealer = _dealers.Find(code);
        return dealer is null ? code : dealer.Code + " " + dealer.Name;
    }

    /// <summary>
    /// Refreshes the occupancy line under the grid when a row's Status changes - a move-in or
    /// -out changes it.
    /// </summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoothRow.Status))
        {
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    /// <summary>
    /// Alt-A: a brand-new booth row, for the person to name and rent out.
    /// </summary>
    private void Add()
    {
        // A new booth gets a fresh version 7 Guid, an empty code, a rent of 0 and no description.
        var row = NewRow(new Booth(Guid.CreateVersion7(), "", 0, null), [], isNew: true);
        row.PropertyChanged += OnRowChanged;
        foreach (var existing in Rows)
        {
            // Only the new row keeps WantsFocus, so focus goes to it alone.
            existing.WantsFocus = false;
        }
        row.WantsFocus = true;
        Rows.Add(row);
        if (Filter.Kind != BoothFilterKind.All)
        {
            Filter = BoothFilter.All;  // a narrowed listing could hide the booth just asked for
        }
        Refresh();
        Selected = row;
        Message = "Type the booth's code and monthly rent.";
    }

    /// <summary>Alt-T: a new tenancy for the Selected booth, beginning today - the vendor's code is
    /// typed into it.</summary>
    private void MoveIn()
    {
        var row = Selected;
        if (row is null)
        {
            return;
        }
        if (!row.Active)
        {
            Message = "Booth " + row.CodeText + " is closed. Tick Open for rent before moving a vendor in.";
            return;
        }
        // The new tenancy starts with no vendor code, moves in today and has no move-out day.
        // Build reads it back from the row's texts.
        var tenancy = new TenancyRow(new BoothTenancy(Guid.NewGuid(), row.Id, "", _today, null));
        row.Tenancies.Add(tenancy);
        row.SelectedTenancy = tenancy;
        Message = "Type the vendor's code; the move-in day is today unless you change it."
            + " Rent for a part month follows Settings > Vendor accounts.";
        // The new tenancy has no move-out day and is now the selected one, so Move out may have
        // become available.
        MoveOutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Alt-O: ends the Selected booth's rental today.</summary>
    private void MoveOut()
    {
        var tenancy = Selected?.SelectedTenancy;
        if (tenancy is null)
        {
            return;
        }
        // Written in the text form ParseDate reads back in Build.
        tenancy.MoveOutText = DealerSaleRow.DateText(_today);
        Message = tenancy.DealerCode + " moves out today - the last day they have the booth, and it"
            + " shows as free tomorrow. Change the day if it was another.";
        // The tenancy now has a move-out day, so Move out is no longer offered for it.
        MoveOutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Gathers the backing <see cref="BoothList"/> from the rows, leaving a booth leased elsewhere
    /// as it was. Returns the reason when one is unreadable - a booth's rent that is not an
    /// amount, or a vendor move's day that is not a date.
    /// </summary>
    public BoothList? Build(out string? problem)
    {
        var booths = new List<Booth>();
        var tenancies = new List<BoothTenancy>();
        foreach (var row in Rows)
        {
            // A booth someone else holds the lease on is written exactly as it was loaded,
            // tenancies included, so this save cannot overwrite their edits. A row not found in
            // the loaded list is a booth added here, which has no stored copy, so it falls through
            // and is built from the row.
            if (_leases.HeldElsewhere(LeaseKeys.Booth(row.Id)))
            {
                // Someone's changes to this booth are being entered elsewhere - write the rows as
                // they were.
                var kept = _before.Booths.FirstOrDefault(b => b.Id == row.Id);
                if (kept is not null)
                {
                    booths.Add(kept);
                    tenancies.AddRange(_before.Tenancies.Where(t => t.BoothId == row.Id));
                    continue;
                }
            }
            var code = Booth.NormaliseCode(row.Code);
            // An unreadable rent stops the build at this booth, and the message names its
            // normalised code.
            if (!NumberText.TryDecimal(row.RentText, out var rent))
            {
                problem = "Booth " + code + ": the rent is not an amount.";
                return null;
            }
            // A blank description is stored as null; any other is trimmed.
            booths.Add(new Booth(row.Id, code, rent,
                string.IsNullOrWhiteSpace(row.Description) ? null : row.Description.Trim(), row.Active));
            foreach (var tenancy in row.Tenancies)
            {
                // A missing vendor code is normalised as an empty string.
                var dealerCode = Dealer.NormaliseCode(tenancy.DealerCode ?? "");
                // Dates are parsed with the business date passed alongside. The first unreadable
                // day stops the whole build.
                if (DealerSaleRow.ParseDate(tenancy.MoveInText, _today) is not { } moveIn)
                {
                    problem = $"Booth {code}: {dealerCode}'s move-in day is not a date (type 9/30/2026).";
                    return null;
                }
                DateOnly? moveOut = null;
                if (!string.IsNullOrWhiteSpace(tenancy.MoveOutText))
                {
                    if (DealerSaleRow.ParseDate(tenancy.MoveOutText, _today) is not { } gone)
                    {
                        problem = $"Booth {code}: {dealerCode}'s move-out day is not a date"
                            + " (type 9/30/2026, or leave it blank).";
                        return null;
                    }
                    moveOut = gone;
                }
                tenancies.Add(new BoothTenancy(tenancy.Id, row.Id, dealerCode, moveIn, moveOut));
            }
        }
        var list = new BoothList(booths, tenancies);
        // After every row reads, the whole list is checked against the baseline. A problem found
        // there also yields no list.
        problem = _book.Problem(_before, list);
        return problem is null ? list : null;
    }

    public override IEnumerable<string> TypedText()
        => Rows.SelectMany(r => new[] { r.Code, r.Description! });

    public override string? Validate()
    {
        // Only the problem matters here; the built list is thrown away.
        Build(out var problem);
        return problem;
    }

    public override string? Moved()
    {
        // An unreadable sheet reports no conflict here, since Validate reports its problem
        // instead.
        var list = Build(out _);
        if (list is null)
        {
            return null;
        }
        var now = _book.Current();  // the sheet as saved now
        // A conflict is a booth this list changes whose stored version differs between the load
        // and now. Booths left untouched here are ignored even if another machine changed them.
        var row = list.ChangesFrom(_before).FirstOrDefault(c =>
            _before.Versions.TryGetValue(c.Booth.Id, out var was)
            && now.Versions.TryGetValue(c.Booth.Id, out var isNow) && was != isNow);
        // The code as saved now is preferred, falling back to the code typed here when the booth
        // is gone from the saved sheet.
        return row is null ? null : "Booth " + (now.ById(row.Booth.Id)?.Code ?? row.Booth.Code);
    }

    public override void Apply()
    {
        var list = Build(out var problem);
        if (list is null)
        {
            return;
        }
        // A non-null record means the save was refused. The baseline is not reset in that case, so
        // a retry meets the same conflict until the section is reloaded.
        var record = _book.Save(_before, list, _by ?? Author);
        if (record is not null)
        {
            throw new SaveRefusedException(record);
        }
        // Resets the baseline to what is now saved, so later change and conflict checks compare
        // against this save and not the first load.
        _before = _book.Current();
        RemoveCommand.NotifyCanExecuteChanged();
    }
}
