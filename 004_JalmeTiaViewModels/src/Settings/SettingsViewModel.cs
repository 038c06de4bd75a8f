using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The register's configuration, as one page of grouped sections, in the order the operator sees them. The page owns
/// the one thing every section shares: saving.
/// </summary>
public sealed partial class SettingsViewModel : DialogViewModel, IIdleWatch
{
    public const int IdleSeconds = 60;
    public const int CountdownFrom = 15;

    private readonly Func<Task<AuthorizationResult>>? _unlock;
    private readonly IClock? _clock;
    // The reason Settings cannot change anything - set when a second register sharing the device opens it mid-presence:
    // Alt+U shows this reason instead of asking for the PIN.
    private readonly string? _readOnly;
    private DateTimeOffset _lastActivity;
    // The section whose row is being filtered right now - so the SelectedSection that filtering puts back on screen
    // (it must stay there) is never mistaken for a click on a section the filter removed.
    private SettingsSectionViewModel? _filtering;

    // The matching sections only (all of them while the search is empty) - what the list shows.
    public ObservableCollection<SettingsSectionViewModel> VisibleSections { get; } = [];

    public SettingsViewModel(IEnumerable<SettingsSectionViewModel> sections,
        Func<Task<AuthorizationResult>>? unlock = null, IClock? clock = null, string? readOnly = null)
    {
        Sections = new ObservableCollection<SettingsSectionViewModel>(sections);
        _unlock = unlock;
        _clock = clock;
        _readOnly = readOnly;
        // Without a clock the idle timer never runs, so the default start value is never read.
        _lastActivity = clock?.Now ?? default;
        // Take over is only offered for the section on screen, and only while its shown lease is
        // held by another register.
        TakeOverCommand = new AsyncRelayCommand(TakeOverAsync, () => SelectedSection?.ShownLease?.IsHeldElsewhere == true);
        UnlockCommand = new AsyncRelayCommand(UnlockAsync, () => IsLocked);
        LockCommand = new RelayCommand(Lock, () => _unlock is not null && !IsLocked);
        // With an unlock callback the page opens locked: sections that need the admin PIN start
        // locked, and the rest stay open.
        if (_unlock is not null) Lock();
        // The first open section is shown when there is one; when every section is locked, the
        // first section is shown anyway so the page is never blank.
        SelectedSection = Sections.FirstOrDefault(s => !s.Locked) ?? Sections.FirstOrDefault();
        foreach (var section in Sections)
        {
            // A section's own close request (a Printers row's Cancel) closes the page - the same thing Esc does.
            section.CloseSettingsRequested += (_, _) => Cancel();
            // Take over depends on the shown section's lease and on whether its content is editable.
            section.PropertyChanged += (_, e) =>
            {
                // Only these two property changes can change Take over's state; any other change
                // from a section is ignored.
                if (e.PropertyName is nameof(SettingsSectionViewModel.ShownLease) or nameof(SettingsSectionViewModel.ContentEditable))
                    TakeOverCommand.NotifyCanExecuteChanged();
            };
        }
        // The page is gone: a section that drew a lease releases it - every way out of Settings hangs off Finish/Cancel.
        CloseRequested += (_, _) => { foreach (var section in Sections) section.ReleaseLeases(); };
        // The filter starts open on every section.
        Filter();
    }

    /// <summary>Opens the section when another register holds its lease and the operator agrees.</summary>
    public IAsyncRelayCommand TakeOverCommand { get; }

    // Save shows unless the section on screen saves nothing - a plain field on the section rather than a switch
    // statement on its type, so the next section that saves nothing changes nothing here.
    public bool ShowsSave => SelectedSection?.SavesNothing != true;

    private async Task TakeOverAsync()
    {
        var lease = SelectedSection?.ShownLease;
        string? refusal;
        // A refusal from the lease becomes the page's problem text; a null result means the take
        // over went ahead and nothing is shown.
        if (lease is not null && (refusal = await lease.TakeOverAsync()) is not null) Problem = refusal;
    }

    public override string Title => "Settings";
    public override bool CreamPage => true;

    /// <summary>Every section, in the order the operator sees them on the left - selecting one shows only its row.</summary>
    public ObservableCollection<SettingsSectionViewModel> Sections { get; }

    /// <summary>
    /// What the operator typed in Search: the sections whose title, on screen or in <c>SearchTerms</c> (the words a
    /// section is really called by, off the screen), contain every word - case-insensitive. The filter is on sections,
    /// not on fields within one.
    /// </summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>What Search found, read aloud as it goes ("4 sections match "cash".") - plain words rather than the
    /// list being the only way to hear the count.</summary>
    [ObservableProperty]
    public partial string ResultText { get; private set; } = string.Empty;

    /// <summary>Ctrl+F - the page's Search field takes the cursor (the view subscribes and focuses).</summary>
    public event EventHandler? SearchRequested;

    /// <summary>True while any section is locked behind the admin PIN.</summary>
    public bool IsLocked => Sections.Any(s => s.Locked);

    /// <summary>Alt+U - asks for the admin PIN in its own modal and, once granted, unlocks every section.</summary>
    public IAsyncRelayCommand UnlockCommand { get; }

    /// <summary>Ctrl+Shift+L - locks the page again: the sections that need the admin PIN lock, the rest stay open, and
    /// the bar says so. Also what the idle countdown runs.</summary>
    public IRelayCommand LockCommand { get; }

    /// <summary>What the bar says about the lock - locked, or the idle countdown.</summary>
    [ObservableProperty]
    public partial string LockText { get; private set; } = string.Empty;

    public void Lock()
    {
        // Sections that never need the PIN are left as they are, so a lock never closes Display
        // and accessibility.
        foreach (var section in Sections.Where(s => s.NeedsAdminPin)) section.Locked = true;
        LockChanged();
    }

    /// <summary>Why Settings cannot change anything right now (set when a second register sharing the device opens it
    /// mid-presence): Alt+U says why instead of asking for the PIN.</summary>
    public bool IsReadOnly => _readOnly is not null;

    /// <summary>Alt+U said.</summary>
    private async Task UnlockAsync()
    {
        if (_unlock is null) return;
        // A read-only page refuses before the PIN prompt, so the operator hears the reason rather
        // than typing a PIN that could change nothing.
        if (_readOnly is { } lockedReason) { Problem = lockedReason; return; }   // the PIN cannot change this register
        var authorization = await _unlock();
        if (!authorization.Granted) return;
        // A granted unlock opens every section, including those that were never locked, and each
        // one is told who authorized it.
        foreach (var section in Sections) { section.Locked = false; section.UnlockedBy(authorization); }
        // An unlock counts as activity, so the idle minute starts again from the moment the PIN is
        // granted.
        NoteActivity();
        LockChanged();
    }

    private void LockChanged()
    {
        OnPropertyChanged(nameof(IsLocked));
        UnlockCommand.NotifyCanExecuteChanged();
        LockCommand.NotifyCanExecuteChanged();
        // The text is only set while something is locked; once unlocked, Tick and NoteActivity
        // take care of the countdown text.
        LockText = IsLocked ? _readOnly is null
            ? "Locked: only Display and accessibility can be changed. Alt-U unlocks the rest with the admin PIN."
            : "This register is no longer active: only Display and accessibility can be changed here. Alt-U says why."
            : string.Empty;
    }

    /// <summary>Every keystroke inside this page (the screen passes it) and every wheel tick and mouse click
    /// restarts the idle countdown.</summary>
    public void NoteActivity()
    {
        if (_clock is not null) _lastActivity = _clock.Now;
        // A key press clears a countdown that is showing, but never clears the "Locked" text.
        if (!IsLocked && LockText.Length > 0) LockText = string.Empty;
    }

    public void Tick()
    {
        // Without an unlock callback there is nothing to lock again; without a clock there is no
        // elapsed time; once locked, nothing counts down.
        if (_unlock is null || _clock is null || IsLocked) return;
        // Elapsed time is floored, so after 44.9 s idle the count is 60 - 44 = 16 and no countdown
        // shows yet; at 45.0 s it shows 15.
        var remaining = IdleSeconds - (int)Math.Floor((_clock.Now - _lastActivity).TotalSeconds);
        // At or past 60 s idle the page locks on this tick, even when a slow tick missed the exact
        // second.
        if (remaining <= 0)
        {
            Lock();
            return;
        }
        // The countdown only shows during the last 15 seconds, so the bar stays quiet for most of
        // the minute.
        LockText = remaining <= CountdownFrom
            ? $"Locking again in {remaining} s - press any key or move the mouse wheel to keep Settings open."
            : string.Empty;
    }

    /// <summary>Re-filters on every SearchText change.</summary>
    partial void OnSearchTextChanged(string value) => Filter();

    private string[] _searchWords = [];

    private void Filter()
    {
        // Runs of spaces produce no empty words, so a blank or all-space search matches every
        // section.
        _searchWords = (SearchText ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Removing the selected row makes the list clear its selection; this marks the section to
        // keep on screen while that happens.
        _filtering = SelectedSection;
        try
        {
            // Each word must match the title or the search terms, and different words can match in
            // different places: "cash printer" still finds Devices through its terms.
            var matching = Sections.Where(s => _searchWords.All(w =>
                s.Title.Contains(w, StringComparison.OrdinalIgnoreCase) || s.SearchTerms.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            // VisibleSections is mutated in place (not re-created) so the ListBox's ItemsSource binding holds; the walk
            // is by index rather than collection initialisation because ObservableCollection has no equality-aware Sync.
            for (var index = VisibleSections.Count - 1; index >= 0; index--)
                if (!matching.Contains(VisibleSections[index])) VisibleSections.RemoveAt(index);
            // Matching keeps the order of Sections, so inserting at the first mismatched index
            // rebuilds the order without moving the rows that are already in place.
            for (var index = 0; index < matching.Count; index++)
                if (index >= VisibleSections.Count || !ReferenceEquals(VisibleSections[index], matching[index])) VisibleSections.Insert(index, matching[index]);
            string? previous = null;
            // A group heading shows only where the group changes among the visible rows, so a
            // filter that hides a group's first section moves its heading to the next visible one;
            // an empty group never starts one.
            foreach (var section in VisibleSections) { section.StartsGroup = section.Group.Length > 0 && section.Group != previous; previous = section.Group; }
        }
        finally { _filtering = null; }
        OnPropertyChanged(nameof(SelectedSection));   // re-anchors the ListBox on the kept selection once it is visible again
        // With no search, nothing is highlighted; otherwise the first match is highlighted, or
        // nothing when nothing matches.
        Highlight(_searchWords.Length == 0 ? null : VisibleSections.FirstOrDefault());
    }

    // The section Enter/Up/Down act on while Search has the cursor: the first match, moved between with Up/Down and
    // opened with Enter - the filter only shows which rows to set, it never changes what is saved.
    public SettingsSectionViewModel? SearchHighlight { get; private set; }

    // Who is highlighted, and how many match, read aloud as the filter changes - "4 sections match "cash"." clears when
    // the search does, and moving the highlight names the section (ListTitle - the short card heading for a card
    // section) rather than the pill.
    private void Highlight(SettingsSectionViewModel? section)
    {
        // Every section is cleared, including those filtered out, so a hidden section never keeps
        // an old highlight.
        foreach (var s in Sections) s.IsSearchHighlighted = ReferenceEquals(s, section);
        SearchHighlight = section;
        OnPropertyChanged(nameof(SearchHighlight));
        ResultText = _searchWords.Length == 0 ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $"{VisibleSections.Count} {(VisibleSections.Count == 1 ? "section matches" : "sections match")} \"{string.Join(' ', _searchWords)}\".")
              + (section is null ? string.Empty : $" {section.ListTitle} is highlighted - Enter opens it.");
    }

    /// <summary>Up/Down in the Search box - moves the highlight between the matching sections (clamped, not wrapped).
    /// false when there is no filter yet (Up/Down then do what they do anywhere).</summary>
    public bool MoveSearchHighlight(int by)
    {
        // Returning false hands Up/Down back to the box, both with no search and with a search
        // that matches nothing.
        if (_searchWords.Length == 0 || VisibleSections.Count == 0) return false;
        // With no highlight the index starts at -1, so Down (+1) lands on the first match; Up also
        // lands on the first match because of the clamp.
        var at = SearchHighlight is null ? -1 : VisibleSections.IndexOf(SearchHighlight);
        Highlight(VisibleSections[Math.Clamp(at + by, 0, VisibleSections.Count - 1)]);
        return true;
    }

    /// <summary>Enter in the Search box - opens the highlighted section (false with nothing to act on: Enter does nothing,
    /// and the box keeps what was typed), and clears the search when it opens a different section - the search was for
    /// getting there. When the highlighted section is already the one showing, only the search clears.</summary>
    public bool OpenSearchHighlight()
    {
        if (SearchHighlight is null) return false;
        // Clearing the search re-filters, so every section shows again and the open section stays
        // selected.
        if (ReferenceEquals(SelectedSection, SearchHighlight)) SearchText = string.Empty;
        else SelectedSection = SearchHighlight;
        return true;
    }

    [ObservableProperty]
    public partial SettingsSectionViewModel? SelectedSection { get; set; }

    partial void OnSelectedSectionChanged(SettingsSectionViewModel? oldValue, SettingsSectionViewModel? newValue)
    {
        // The list never leaves nothing selected: the section that was showing comes back.
        if (newValue is null)
        {
            // Resetting to the old value runs this handler again with a non-null value, which
            // shows that section again.
            if (oldValue is not null) SelectedSection = oldValue;
            return;
        }
        // While filtering, the section on screen stays on screen.
        if (_filtering is { } filtering)
        {
            // Any other selection made during filtering is undone, because the filter only changes
            // which rows are visible.
            if (!ReferenceEquals(newValue, filtering)) SelectedSection = filtering;
            return;
        }
        newValue.ShownNow();
        TakeOverCommand?.NotifyCanExecuteChanged();
        // Picking a visible section while a search is active clears the search; this skips the
        // first selection made in the constructor.
        if (oldValue is not null && SearchText.Length > 0 && VisibleSections.Contains(newValue)) SearchText = string.Empty;
        // The Save key is only added or removed when the new section saves differently from the
        // old one.
        if ((oldValue?.SavesNothing ?? false) != newValue.SavesNothing) RebuildActions();
    }

    /// <summary>The bar's keys while a section is on screen: the page's own row, followed by the keys the section on
    /// screen contributes.</summary>
    public override IReadOnlyList<RailAction> LiveKeys => SelectedSection is ISectionKeys sectionKeys
        ? [.. Actions, .. sectionKeys.Keys]
        : Actions;

    /// <summary>What the page wants the operator to know - a section that will not save, or a refused unlock.</summary>
    [ObservableProperty]
    public partial string? Problem { get; set; }

    /// <summary>
    /// Save is left out entirely for a section that saves nothing, rather than being shown
    /// disabled.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
        [
            new("Ctrl+F", "Search", new RelayCommand(() => SearchRequested?.Invoke(this, EventArgs.Empty))) { Help = "Puts the cursor in the section search. Type any word - a section (Tax), a device (drawer), a task (commission). In the search box, Up and Down move the highlight between the matches; Enter opens the highlighted one and clears the search, as picking one from the list does." },
            .. ShowsSave ? new RailAction[] { new("Alt+S", "Save", new RelayCommand(Accept), RailTone.Positive) { Help = "Saves every section, once each is complete." } } : [],
            new("Esc", "Cancel", new RelayCommand(Cancel)) { Help = "Closes Settings without saving anything." },
            new("Ctrl+PageDown", "Next section", new RelayCommand(() => MoveSection(1))) { Help = "Shows the next section." },
            new("Ctrl+PageUp", "Previous section", new RelayCommand(() => MoveSection(-1))) { Help = "Shows the previous section." },
            new("Alt+K", "Take over", TakeOverCommand, RailTone.Normal, false) { Help = "When another register has this section, or the highlighted booth, item type or vendor sale, open (the banner says who), takes it over so it can be changed here - needs the admin PIN, and is recorded." },
            .. _unlock is null ? Array.Empty<RailAction>() :
                [
                    new RailAction("Alt+U", "Unlock (admin PIN)", UnlockCommand, RailTone.Primary) { Help = "Settings opens with only Display and accessibility open to change; this asks for the admin PIN and opens every section." },
                    new("Ctrl+Shift+L", "Lock Settings", LockCommand) { Help = "Locks Settings again when you are done, so the next person at the register cannot change what needs the admin PIN. It also locks by itself after a minute with nothing pressed, and when Settings closes." },
                ],
        ];

    public void MoveSection(int by)
    {
        if (Sections.Count == 0) return;
        // If the selection is not in Sections, IndexOf gives -1, so Next goes to index 0.
        var at = SelectedSection is null ? 0 : Sections.IndexOf(SelectedSection);
        // Adding Count keeps the index positive, so it wraps both ways: with 5 sections, Previous
        // from index 0 gives (0 - 1 + 5) % 5 = 4.
        SelectedSection = Sections[(at + by + Sections.Count) % Sections.Count];
    }

    protected override bool OnAccepting()
    {
        // Every open section's typed text is checked for card numbers before anything about the section itself is
        // reported.
        foreach (var section in Sections.Where(s => !s.Locked))
            if ((CardNumberFilter.RefusalFor(section.TypedText().ToArray()) ?? section.Validate()) is { } problem)
            {
                // The failing section is brought on screen so its problem is read next to its
                // fields; only the first failure is reported.
                SelectedSection = section;
                Problem = problem;
                return false;
            }
        // Then every editable section: one whose rows changed elsewhere since they were read stops the page before any
        // section is written.
        foreach (var section in Sections.Where(s => s.ContentEditable && !s.Locked))
            if (section.Moved() is { } moved)
            {
                SelectedSection = section;
                // The shared exception message, relayed rather than re-worded.
                Problem = new ChangedMeanwhileException(moved).Message;
                return false;
            }
        // Apply runs section by section in order, so a failure here can leave the sections before
        // it already written.
        try
        {
            foreach (var section in Sections.Where(s => s.ContentEditable && !s.Locked)) section.Apply();
        }
        catch (HeldRecordException exception) { Problem = exception.Message; return false; }
        catch (SaveRefusedException exception) { Problem = exception.Message; return false; }
        catch (InvalidOperationException exception) { Problem = exception.Message; return false; }
        // Returning true lets the page close, which releases every section's leases.
        return true;
    }
}
