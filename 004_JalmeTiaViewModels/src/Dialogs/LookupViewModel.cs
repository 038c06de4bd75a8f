using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// A list you can search a character or two at a time and act on a row: lookups into data that already
/// exists, never to create it. Enter and Esc are the identity every window in the program shows - what Enter
/// does and what Esc does, said on the rail - and the rows join the rest of the program's lists: a prose
/// summary is the announcement, and every action a row can take keeps a key until the rail runs out. (Screens
/// that need a shortcut <i>letter</i> to stand alone - Suspended sales - draw their own lookup; this one is
/// everything else.) The host accepts with
/// <c>while (await dialogs.ShowAsync(vm)) if (handled(vm.SelectedRow)) continue; break;</c>: Esc ends the host's call,
/// the rest are offered back one at a time.
/// </summary>
public sealed partial class LookupViewModel : DialogViewModel
{
    /// <summary>
    /// Called on every Query change and on Refresh, so it runs once per keystroke; it should be
    /// cheap and must not return null, since the result is enumerated directly.
    /// </summary>
    private readonly Func<string, IEnumerable<LookupRow>> _search;
    private readonly IReadOnlyList<LookupAction> _extra;
    private readonly LookupAction? _enter;
    private object? _chosen;

    public LookupViewModel(string title, (string Code, string Name, string Detail) columns,
        Func<string, IEnumerable<LookupRow>> search, string initialQuery = "",
        IReadOnlyList<LookupAction>? actions = null, LookupAction? enter = null)
    {
        Title = title;
        Columns = columns;
        _search = search;
        // Defaulting to empty lets Summary, Instructions and the rail enumerate extras without
        // null checks.
        _extra = actions ?? [];
        _enter = enter;
        // Setting Query here already triggers OnQueryChanged and a search; the explicit Search
        // below still runs, so an empty initial query (no change) also fills the rows.
        Query = initialQuery;
        Search();
    }

    public override string Title { get; }

    public (string Code, string Name, string Detail) Columns { get; }

    public string CodeHeading => Columns.Code;
    public string NameHeading => Columns.Name;
    public string DetailHeading => Columns.Detail;

    /// <summary>What an extra column is called - Manual truck, SKU - or "" for just the three.</summary>
    public string ExtraHeading { get; init; } = string.Empty;

    /// <summary>Whether the rows carry that column; the screen only draws it when they do.</summary>
    public bool HasExtraColumn => ExtraHeading.Length > 0;

    public ObservableCollection<LookupRow> Rows { get; } = [];

    /// <summary>The prose summary announcement: how many it found, and any row an action left behind.</summary>
    public string Summary
    {
        get
        {
            // Only the first action marked to be offered on no matches is named; with none, an
            // empty list reads "0 matches".
            var offer = _extra.FirstOrDefault(a => a.OfferWhenNoMatches);
            string count = Rows.Count switch
            {
                0 when offer is not null => $"No matches. {offer.Gesture}: {offer.Label}.",
                1 => "1 match",
                _ => $"{Rows.Count} matches",
            };
            // TrimEnd keeps the no-match sentence from doubling its full stop, e.g. "No matches.
            // F2: Add." plus "Saved" gives "No matches. F2: Add. Saved".
            return string.IsNullOrEmpty(Status) ? count : count.TrimEnd('.') + ". " + Status;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string Status { get; set; } = string.Empty;

    [ObservableProperty] public partial string Query { get; set; } = string.Empty;

    [ObservableProperty] public partial LookupRow? SelectedRow { get; set; }

    [ObservableProperty] public partial string Notice { get; set; } = string.Empty;
    [ObservableProperty] public partial bool NoticeIsWarning { get; set; }

    /// <summary>What Enter takes: its own value, or, when there is none, the row the list is on.</summary>
    public object? SelectedValue => Result == true ? _chosen ?? SelectedRow?.Value : null;

    protected override string AcceptLabel => "Choose";
    protected override bool CanAccept() => SelectedRow is not null;

    public string Instructions =>
        $"Type to search. Up and Down move. Enter: {_enter?.Label ?? AcceptLabel}. " +
        $"{string.Concat(_extra.Select(a => a.Gesture + ": " + a.Label + ". "))}" +
        $"Esc: {(_enter is null ? "Cancel" : "Close")}.";

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var list = new List<RailAction>
        {
            _enter is not null
                ? Key(_enter with { Gesture = "Enter", Tone = RailTone.Primary })
                : new RailAction("Enter", AcceptLabel, new RelayCommand(Accept, CanAccept), RailTone.Primary)
                {
                    Help = "Takes the highlighted row and closes the lookup.",
                },
        };
        list.AddRange(_extra.Select(Key));
        // Esc reads Close rather than Cancel when Enter acts on a row, since choosing then no
        // longer ends the lookup.
        list.Add(new RailAction("Esc", _enter is null ? "Cancel" : "Close", new RelayCommand(Cancel))
        {
            Help = _enter is null
                ? "Closes the lookup without choosing anything."
                : "Closes the list.",
        });
        list.Add(new RailAction("Up", "Previous", new RelayCommand(() => Move(-1))) { Help = "Highlights the row above." });
        list.Add(new RailAction("Down", "Next", new RelayCommand(() => Move(1))) { Help = "Highlights the row below." });
        list.Add(new RailAction("PageUp", "Page up", new RelayCommand(() => Move(-10))) { Help = "Moves ten rows up." });
        list.Add(new RailAction("PageDown", "Page down", new RelayCommand(() => Move(10))) { Help = "Moves ten rows down." });
        return [.. list];
    }

    /// <summary>Up and down one row at a time, Page Up and Page Down ten: an entry dialog has no screen to move the
    /// highlight on, and the search box is a single line.</summary>
    public void Move(int by)
    {
        if (Rows.Count == 0) { return; }
        // With no highlight, moving down lands on the first row and moving up clamps to the first
        // row as well.
        int at = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        // Clamping stops at the ends rather than wrapping: PageDown from row 95 of 100 lands on
        // row 99.
        SelectedRow = Rows[Math.Clamp(at + by, 0, Rows.Count - 1)];
    }

    /// <summary>Closes the lookup with an action's own answer, for the host to act on after the dialog has gone.</summary>
    public void Choose(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Set before Close so SelectedValue already sees the value once Result becomes true.
        _chosen = value;
        Close(true);
    }

    /// <summary>Searches again, to show what an action just changed; <paramref name="highlight"/> moves the
    /// highlight to the row it describes.</summary>
    public void Refresh(Func<LookupRow, bool>? highlight = null)
    {
        Search();
        // If nothing matches the predicate, the highlight Search picked is kept rather than
        // cleared.
        if (highlight is not null) { SelectedRow = Rows.FirstOrDefault(highlight) ?? SelectedRow; }
    }

    private RailAction Key(LookupAction action)
    {
        var command = new AsyncRelayCommand(() => action.Run(this),
            () => !action.NeedsRow || SelectedRow?.Value is not null);
        return new RailAction(action.Gesture, action.Label, command, action.Tone) { Help = action.Help };
    }

    private void Search()
    {
        Rows.Clear();
        foreach (var row in _search(Query ?? string.Empty)) { Rows.Add(row); }
        // Prefers the first undimmed row; falls back to a dimmed one so the list is never left
        // without a highlight while it has rows.
        SelectedRow = Rows.FirstOrDefault(r => !r.Dimmed) ?? Rows.FirstOrDefault();
        OnPropertyChanged(nameof(Summary));
    }

    partial void OnQueryChanged(string value) { Search(); }
    /// <summary>
    /// Rebuilds the rail so Choose and row-bound actions re-check whether they can run.
    /// </summary>
    partial void OnSelectedRowChanged(LookupRow? value) { RefreshActions(); }
}
