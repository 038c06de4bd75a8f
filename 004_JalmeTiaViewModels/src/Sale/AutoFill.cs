using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Data;
using JalmeTia.Core.Sales;

namespace JalmeTia.ViewModels.Sale;

public sealed record AutoFillSuggestion(
    object Value,
    string Code,
    string Name,
    string Detail,
    string Owner,
    bool ByCode,
    string DetailLabel)
{
    public string AccessibleName => string.Join(", ", new[]
        {
            Code + " " + Name,
            Detail.Length > 0 ? DetailLabel + " " + Detail : string.Empty,
            Owner.Length > 0 ? "vendor " + Owner : string.Empty,
        }
        .Where(p => p.Length > 0));
}

public sealed record AutoFillCompletion(string Text, int SelectionStart, int SelectionLength);

public abstract partial class AutoFill : ObservableObject
{
    public const int MaxSuggestions = 8;
    protected static readonly char[] WordBreaks = new[] { ' ', '&', '-', ',', '.', '/', '\'', '(', ')' };

    public ObservableCollection<AutoFillSuggestion> Suggestions { get; } = new();
    public string Typed { get; private set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Announcement))]
    public partial AutoFillSuggestion? Highlighted { get; private set; }

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    /// <summary>
    /// The position is 1-based, for example "ABC12 Smith, booth 4, 2 of 5". It is empty whenever
    /// nothing is highlighted.
    /// </summary>
    public string Announcement => Highlighted is null
        ? string.Empty
        : string.Create(CultureInfo.InvariantCulture,
            $"{Highlighted.AccessibleName}, {Suggestions.IndexOf(Highlighted) + 1} of {Suggestions.Count}");

    /// <summary>Ranks the trimmed text; an empty line lists nothing.</summary>
    public IReadOnlyList<AutoFillSuggestion> Match(string? text)
    {
        var query = (text ?? string.Empty).Trim();
        if (query.Length == 0)
            return Array.Empty<AutoFillSuggestion>();
        // Rank is lazy, so Take stops it after MaxSuggestions rows.
        return Rank(query).Take(MaxSuggestions).ToList();
    }

    protected abstract IEnumerable<AutoFillSuggestion> Rank(string query);

    protected virtual void BeginSession() { }

    /// <summary>True while the typed text names an entry exactly by something other than its code, so the field stops completing.</summary>
    protected virtual bool IsOtherNameExactly(string typed) => false;

    protected static bool WordStartsWith(string name, string query) =>
        name.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries)
            .Any(w => w.StartsWith(query, StringComparison.OrdinalIgnoreCase));

    public AutoFillCompletion Type(string typed)
    {
        // BeginSession runs only on the first keystroke after the list is closed, and never again
        // while the list stays open.
        if (!IsOpen)
            BeginSession();
        // Control characters are stripped and the text is upper-cased before matching. Typed
        // therefore holds the normalised text, not what was pasted.
        Typed = Visible(typed).ToUpperInvariant();
        Show(Match(Typed));
        var top = Highlighted;
        // Complete only to the top suggestion's code, selected past what was typed.
        if (top is { ByCode: true } && top.Code.Length > Typed.Length && !IsOtherNameExactly(Typed)
            && top.Code.StartsWith(Typed, StringComparison.OrdinalIgnoreCase))
            return new AutoFillCompletion(top.Code, Typed.Length, top.Code.Length - Typed.Length);
        return new AutoFillCompletion(Typed, Typed.Length, 0);
    }

    /// <summary>A field's first committed key: its session begins then, not on focus.</summary>
    public void Refresh(string text)
    {
        if (!IsOpen)
            BeginSession();
        Typed = Visible(text).ToUpperInvariant();
        Show(Match(Typed));
    }

    /// <summary>Control input never reaches a draft, so tracked input replays as the field's text.</summary>
    public static string Visible(string? text) =>
        text is null || !text.Any(char.IsControl)
            ? text ?? string.Empty
            : new string(text.Where(c => !char.IsControl(c)).ToArray());

    /// <summary>Returns the code to complete to, which may be back to what was typed.</summary>
    public string? Move(int by)
    {
        if (!IsOpen || Suggestions.Count == 0)
            return null;
        var index = Highlighted is null ? -1 : Suggestions.IndexOf(Highlighted);
        // Math.Clamp pins the highlight at either end, with no wrap. With nothing highlighted the
        // index is -1, so Move(1) lands on the first row and Move(-1) also stays on the first row.
        Highlighted = Suggestions[Math.Clamp(index + by, 0, Suggestions.Count - 1)];
        return Highlighted.Code;
    }

    /// <summary>Hovering highlights only, and announces it too.</summary>
    public void Highlight(AutoFillSuggestion row)
    {
        // A row that is not in the current list, such as a stale one from an earlier match, is
        // ignored.
        if (Suggestions.Contains(row))
            Highlighted = row;
    }

    /// <summary>Tab chooses the highlighted row; a closed list picks nothing.</summary>
    public AutoFillSuggestion? Accept()
    {
        // The chosen row is read before Close runs, because Close clears Highlighted.
        var chosen = IsOpen ? Highlighted : null;
        Close();
        return chosen;
    }

    /// <summary>Closes with the text unchanged; the caller restores it.</summary>
    public string Escape()
    {
        Close();
        return Typed;
    }

    public void Close()
    {
        IsOpen = false;
        Suggestions.Clear();
        Highlighted = null;
    }

    void Show(IReadOnlyList<AutoFillSuggestion> matches)
    {
        Suggestions.Clear();
        foreach (var m in matches)
            Suggestions.Add(m);
        Highlighted = Suggestions.FirstOrDefault();
        // The list opens only when there are rows. An empty result closes it, so the next Type or
        // Refresh call begins a new session.
        IsOpen = Suggestions.Count > 0;
        // Announcement is raised here even when the highlighted row is unchanged, because the
        // count in "n of m" may have changed.
        OnPropertyChanged(nameof(Announcement));
    }
}

/// <summary>A vendor code field: its suggestions are named by booth as well.</summary>
public sealed class DealerAutoFill : AutoFill
{
    IDealerRepository dealers;
    Func<string, string?>? boothRenter;

    public DealerAutoFill(IDealerRepository dealers, Func<string, string?>? boothRenter = null) =>
        (this.dealers, this.boothRenter) = (dealers, boothRenter);

    protected override IEnumerable<AutoFillSuggestion> Rank(string query)
    {
        // All active dealers, searched with an empty query.
        var candidates = dealers.Search(string.Empty).Where(d => d.Active).ToList();
        // A booth number also names the dealer renting it; both are named.
        var renter = boothRenter?.Invoke(query);
        var exact = Dealer.NamedExactly(candidates, query, renter);
        // Except keeps the three tiers disjoint, so no dealer is listed twice. Each tier sorts on
        // its own, and the exact tier keeps the order NamedExactly returned.
        var byCode = candidates.Except(exact)
            .Where(d => d.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase).ToList();
        var byName = candidates.Except(exact).Except(byCode)
            .Where(d => WordStartsWith(d.Name, query) || WordStartsWith(d.Business?.Name ?? string.Empty, query)
                                                      || d.Aliases?.WordStartsWith(query) == true)
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Exact rows are marked ByCode only when the query equals the dealer's code. A dealer
        // found by booth or renter is therefore never auto-completed.
        return exact.Select(d => Row(d, Dealer.CodeComparer.Equals(d.Code, query), query, renter))
            .Concat(byCode.Select(d => Row(d, true, query, null)))
            .Concat(byName.Select(d => Row(d, false, query, null)));
    }

    protected override bool IsOtherNameExactly(string typed)
    {
        // This searches every dealer, inactive ones included, whereas Rank searches active dealers
        // only.
        var exact = Dealer.NamedExactly(dealers.Search(string.Empty), typed, boothRenter?.Invoke(typed));
        // This returns true if any exact match is named by something other than its code. In that
        // case Type leaves the text as typed rather than completing a code the user may not mean.
        return exact.Any(d => !Dealer.CodeComparer.Equals(d.Code, typed));
    }

    static AutoFillSuggestion Row(Dealer d, bool byCode, string query, string? renter)
    {
        var otherAlias = !byCode && !WordStartsWith(d.Name, query)
            ? d.Aliases?.Names.FirstOrDefault(n =>
                AliasList.Of(new[] { n }).Has(query) || AliasList.Of(new[] { n }).WordStartsWith(query))
            : null;
        // An alias note takes precedence over a booth note. The booth note is shown only for the
        // renter, and only when that row did not match by code.
        var name = otherAlias is not null ? d.Name + " (also: " + otherAlias + ")"
            : !byCode && renter is not null && Dealer.CodeComparer.Equals(d.Code, renter) ? d.Name + " (booth " + query + ")"
            : d.Name;
        return new AutoFillSuggestion(d, d.Code, name, d.Booth ?? string.Empty, string.Empty, byCode, "booth");
    }
}
