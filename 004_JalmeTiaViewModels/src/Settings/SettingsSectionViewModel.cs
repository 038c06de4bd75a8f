using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings
{
    // A section's view model. One lives whichever section is on screen, never built once per section.
    // It gathers the edits made to its section since the store last saved (a shop saves several sections
    // at once), applies them to a copy of the loaded StoreSettings, and lets the save write through it. The
    // store keeps the versions the other sections may have changed meanwhile, so this save cannot undo theirs.
    public abstract class SettingsSectionViewModel : ObservableObject
    {
        private bool _isSearchHighlighted;
        private bool _locked;
        private bool _startsGroup;

        // The record lock on this section's settings record (JalmeTia.ViewModels.Sync.RecordLease): a
        // manager editing a cashier's drawer float sees who has them open. Null where no file-evidence
        // exchange exists (a cloud desk) or where the section edits no store record of its own.
        private RecordLease? _sectionLease;

        // The store settings as last written, and the version behind each section written from them, kept
        // here because the next save is a different object. Empty until the first save of the store.
        private StoreSettings? _savedStore;
        /// <summary>
        /// Ordinal comparison, so section names match only when they are exactly the same, case
        /// included.
        /// </summary>
        private readonly Dictionary<string, Guid> _savedVersions = new(StringComparer.Ordinal);

        // True while MovedByApply runs the section's Apply: the save then reports what moved instead
        // of writing it.
        private bool _looking;

        // A section's title, exact as the gear menu shows it, for the keypad pane's heading.
        public abstract string Title { get; }

        // Checks the inputs; a message names the problem, null when all is well. The shell calls this
        // before writing anything.
        public abstract string? Validate();

        // Copies the entered values into the section's settings object. The shell saves only after this.
        public abstract void Apply();

        // What the Settings search matches on, beyond the section's own title: the words on its controls that
        // the title does not already say. Empty where the title says it all.
        public virtual string SearchTerms => string.Empty;

        // True while the search has this section up from the rail as its match. Set by the shell alone.
        public bool IsSearchHighlighted
        {
            get => _isSearchHighlighted;
            internal set => SetProperty(ref _isSearchHighlighted, value);
        }

        // The words someone has typed on a section, exact as typed. Empty where nothing is typed.
        public virtual IEnumerable<string> TypedText() => Array.Empty<string>();

        // True where the section saves nothing and so touches no record.
        public virtual bool SavesNothing => false;

        // The shop's activity log, lent in by the shell. Null where the section records nothing.
        public ActivityLog? Log { get; init; }

        // The cleared sign-in behind the open, lent in by the shell, so a save signs its activity entry with
        // who was at the open. Null where no sign-in is in scope.
        public AuthorizationResult? Author { get; set; }

        // Whether opening this section asks for a fresh admin PIN. True of every section unless it
        // overrides it.
        public virtual bool NeedsAdminPin => true;

        // True when the section is locked for editing (feature-specs/Role-Permissions.md: View without
        // Edit, and a section that cannot record claims never unlocks). The shell sets it.
        public bool Locked
        {
            get => _locked;
            internal set
            {
                // Dependents are announced only on a real change, because SetProperty returns
                // false when the value is the same.
                if (SetProperty(ref _locked, value))
                {
                    OnPropertyChanged(nameof(CanEdit));
                    OnPropertyChanged(nameof(ShowsLock));
                    OnPropertyChanged(nameof(ListTitle));
                    OnLockedChanged();
                }
            }
        }

        // Whether the controls are writable right now: an open lease (feature-specs/Multi-Desk.md) and not
        // locked against editing (feature-specs/Role-Permissions.md). Bound to IsEnabled, so a not-writable
        // control is visibly inert, the while-editing rule of feature-specs/UI.md carried to a read-only view.
        public virtual bool CanEdit => ContentEditable && !Locked;

        // Whether the section opens on its cards rather than the keypad pane. Defaults to the keypad
        // pane.
        public virtual bool OnCards => false;

        // Where a run of related sections begins in the settings rail, set where the section is built.
        public bool StartsGroup
        {
            get => _startsGroup;
            set => SetProperty(ref _startsGroup, value);
        }

        // The name the rail reads: the section's own title, with the words a lock adds when there is one.
        public string ListTitle => ShowsLock ? Title + ", locked" : Title;

        // Where the rail draws the lock symbol; true while the section is locked against editing. Sections
        // that paint lock state themselves override this.
        public virtual bool ShowsLock => Locked;

        // Records who unlocked the section, by name, and whether the admin PIN was entered, and keeps the
        // sign-in as the section's author.
        public virtual void UnlockedBy(AuthorizationResult auth)
        {
            ArgumentNullException.ThrowIfNull(auth);
            // For example, an operator named Ana who entered the PIN reads "Ana, admin PIN", and
            // one who did not reads "Ana".
            By = auth.AdminPinEntered ? $"{auth.Operator.Name}, admin PIN" : auth.Operator.Name;
            Author = auth;
        }

        // A couple of sections repaint from the lock without being offered the lease's own steps
        // (UsersSection and AccessDevicesSection step by row, the accounts list's selection).
        protected virtual void OnLockedChanged()
        {
        }

        // Raised when the section wants the open settings window closed: the web server's hand-off, which
        // closes Settings as the station finishes opening.
        public event EventHandler? CloseSettingsRequested;
        protected void RequestCloseSettings() => CloseSettingsRequested?.Invoke(this, EventArgs.Empty);

        // The record-lease desk lent in by the shell for the open window's life, or null where no exchange
        // exists.
        public LeaseDesk? Leases { get; set; }

        // The name this section's own settings record is leased under, or null where it edits no store
        // record of its own.
        protected virtual string? LeaseSection => null;

        // The section's settings-record lease taken for the current visit, or null where none was.
        public virtual RecordLease? ShownLease => _sectionLease;

        // False while another desk holds the section's settings record: the Settings window opens
        // read-only against a visible owner.
        public bool LeaseEditable => ShownLease?.IsEditable ?? true;

        // The single gate the page reads: whether this section's controls, and its selectors and apply
        // keys, let anything be done right now. Sections may refine it. CanEdit rides the same gate;
        // the bindings read one or the other.
        public virtual bool ContentEditable => LeaseEditable;

        // Takes the section's record lease under this desk. Called by the shell each time the section comes
        // on screen; a section without the lease is unchanged.
        public virtual void ShownNow()
        {
            // A second call while a lease is held does nothing, so the shell can call this on
            // every showing without opening a second lease.
            if (_sectionLease is not null || LeaseSection is not { } name || Leases is not { } leases) return;
            _sectionLease = new RecordLease(leases, LeaseKeys.Settings(name), $"the {Title} settings");
            // The handler repaints whenever the lease changes, so CanEdit and the key commands
            // follow the owner going between free and taken.
            _sectionLease.PropertyChanged += (_, _) => LeaseChanged();
            _sectionLease.Open();
            // Repaint once straight after Open, so the page shows the lease state it opened with
            // even if Open raised no change.
            LeaseChanged();
        }

        // The section's record lease let go, so another desk can edit it.
        public virtual void ReleaseLeases()
        {
            // Dispose first, then clear the field, so the next ShownNow takes a new lease rather
            // than reusing the released one.
            _sectionLease?.Dispose();
            _sectionLease = null;
        }

        // The record lease's owner going between free and taken repaints what the page binds to it.
        protected void LeaseChanged()
        {
            OnPropertyChanged(nameof(ShownLease));
            OnPropertyChanged(nameof(LeaseEditable));
            OnPropertyChanged(nameof(ContentEditable));
            OnPropertyChanged(nameof(CanEdit));
            // Sections that expose keys get their commands asked again, so the apply keys enable
            // and disable together with ContentEditable.
            if (this is ISectionKeys host && host.Keys is { } keys)
                foreach (var key in keys) key.Command.NotifyCanExecuteChanged();
        }

        // The name the record has been found under by a rename made elsewhere while this section was on
        // screen, null where nothing the section shows has been renamed since it opened.
        public virtual string? Moved() => null;

        // Runs the section's Apply and reports a rename its write ran into. A save reached during
        // this Apply throws what the store reports instead of writing, and this catches that uniformly
        // rather than per section. Any other throw goes on as an ordinary error.
        protected string? MovedByApply()
        {
            // The finally always clears the flag, so a throw from Apply never leaves later saves
            // stuck reporting instead of writing.
            _looking = true;
            try
            {
                Apply();

                return null;
            }
            catch (LookedException looked)
            {
                // Only the store's report is caught here; any other exception from Apply passes
                // through unchanged.
                return looked.Moved;
            }
            finally
            {
                _looking = false;
            }
        }

        // A section's save against the record under it: whether that record moved over an edit of it while
        // this section was open.
        protected string? MovedIn(ISettingsStore store, StoreSettings loaded, StoreSettings edited,
            IReadOnlyDictionary<string, Guid> versions)
        {
            ArgumentNullException.ThrowIfNull(store);
            var (baseline, over) = Loaded(loaded, versions);

            return store.Moved(baseline, edited, over);
        }

        // The record this section's value was built on, and the store versions it saw over any moves.
        private (StoreSettings Baseline, Dictionary<string, Guid> Versions) Loaded(StoreSettings loaded,
            IReadOnlyDictionary<string, Guid> versions)
        {
            // After a first save, the sections this instance already wrote come from what it wrote
            // rather than from the store's older load; all other sections still come from loaded.
            var baseline = _savedStore is null ? loaded : StoreSections.Take(loaded, _savedStore, _savedVersions.Keys);
            // A fresh copy, so the caller's dictionary is never written to.
            var over = new Dictionary<string, Guid>(versions, StringComparer.Ordinal);
            // Versions this instance wrote win over the store's, since the store's dictionary may
            // predate this instance's own earlier save.
            foreach (var (name, version) in _savedVersions) over[name] = version;

            return (baseline, over);
        }

        // The named section was read again, so this save's baseline for it is that read, not the version
        // kept for it.
        protected void Reloaded(string section) => _savedVersions.Remove(section);

        // Saves the section's edited store through the full-store write and remembers what was written.
        // `loaded` is what the store last returned, and `versions` its versions by section name. `edited` is
        // the same store with this section's apply run onto it. The sections changed and the versions written
        // for them are kept for the next save, so the sections saved one after another in a session each
        // write what the next was edited from. Called after the section's own validation has passed.
        protected void SaveStore(ISettingsStore store, StoreSettings loaded, StoreSettings edited,
            IReadOnlyDictionary<string, Guid> versions)
        {
            ArgumentNullException.ThrowIfNull(store);
            var (baseline, over) = Loaded(loaded, versions);
            // While MovedByApply runs, the save stops here and reports the move, so nothing
            // reaches the store and no version or baseline below is updated.
            if (_looking) throw new LookedException(store.Moved(baseline, edited, over));
            // Work out the changed sections before the write, against the same baseline the write
            // uses, so only those sections get their versions kept afterwards.
            var changed = StoreSections.Changed(baseline, edited);
            store.SaveStore(baseline, edited, over, ChangedBy.OfOrNull(Author));
            var written = store.StoreVersions();
            // A changed section that the store reports no version for keeps whatever version was
            // remembered before, or none.
            foreach (var section in changed)
                if (written.TryGetValue(section, out var version)) _savedVersions[section] = version;
            // Grow the remembered store one save at a time: the changed sections come from edited
            // and every other section from what was remembered, or from loaded on the first save.
            _savedStore = StoreSections.Take(_savedStore ?? loaded, edited, changed);
        }

        // Who made the shown values.
        public string By { get; set; } = "unknown";

        // Which group of the rail this section belongs to, written by the shell where the section is built.
        public string Group { get; set; } = string.Empty;

        // Carries what the store reported as moved out of a save reached during MovedByApply.
        private sealed class LookedException(string? moved) : Exception
        {
            public string? Moved { get; } = moved;
        }
    }
}
