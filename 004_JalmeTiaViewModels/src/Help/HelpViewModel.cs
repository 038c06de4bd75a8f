using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Help;

public sealed partial class HelpViewModel : DialogViewModel
{
	private readonly IReadOnlyList<HelpKey> _allKeys;
	public ObservableCollection<HelpKey> Keys { get; } = [];
	public ObservableCollection<HelpTopic> Topics { get; } = [];

	public HelpViewModel(string screen, IEnumerable<RailAction> actions,
		IEnumerable<HelpKey>? typingKeys = null, IEnumerable<HelpTopic>? topics = null)
	{
		ArgumentNullException.ThrowIfNull(actions);
		Screen = screen;
		// One row per action that has a label. Actions sharing both key and label are one row,
		// available if any of them is.
		List<HelpKey> keys = [];
		// Actions with an empty label get no row. Grouping keeps the first action's description
		// and position, so the order of the rows follows the order of the actions.
		keys.AddRange(actions.Where(a => a.Label.Length > 0)
			.Select(HelpKey.From)
			.GroupBy(k => (k.Key, k.Label))
			.Select(g => g.First() with { Available = g.Any(k => k.Available) }));
		// Typing keys come after the action rows and are never grouped, so a typing key equal to
		// an action row shows twice.
		keys.AddRange(typingKeys ?? []);
		_allKeys = keys;
		List<HelpTopic> allTopics = [];
		// A null topics argument falls back to the shared list. The copy keeps that list out of
		// reach through AllTopics.
		allTopics.AddRange(topics ?? HelpTopics.All);
		AllTopics = allTopics;
		// Filter runs while SearchText is still empty, so Keys and Topics start out with
		// everything.
		Filter();
		SelectedTopic = Topics.FirstOrDefault();
	}

	public override string Title => "Help - " + Screen;
	public string Screen { get; }
	public static string Version => "Version " + ProgramVersion.Current.Text;
	public IReadOnlyList<HelpKey> AllKeys => _allKeys;
	public IReadOnlyList<HelpTopic> AllTopics { get; }

	[ObservableProperty] public partial string SearchText { get; set; } = string.Empty;

	[ObservableProperty] public partial HelpTopic? SelectedTopic { get; set; }

	/// <summary>How many keys and how-tos the search matched, for a screen reader to announce.</summary>
	[ObservableProperty] public partial string ResultText { get; private set; } = string.Empty;

	/// <summary>Raised by Ctrl+F so the view can put the cursor in the search box.</summary>
	public event EventHandler? SearchRequested;

	protected override IReadOnlyList<RailAction> BuildActions() =>
	[
		new("Ctrl+F", "Search", new RelayCommand(() => SearchRequested?.Invoke(this, EventArgs.Empty)))
		{
			Help = "Puts the cursor in the search box. Type any word: a key (F9), an action (cancel) or a task (return)."
		},
		new("Esc", "Close", new RelayCommand(Cancel)) { Help = "Closes help." }
	];

	partial void OnSearchTextChanged(string value) => Filter();

	private void Filter()
	{
		// Every space-separated word must appear somewhere, so "save loyalty" and "loyalty save"
		// find the same keys. Keys match on the key (also with + for -), its label or its
		// description; topics match on the title or any step.
		string[] words = (SearchText ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		Keys.Clear();
		foreach (HelpKey k in _allKeys.Where(k => Matches(words, k.Key, k.Key.Replace('-', '+'), k.Label, k.Description)))
			Keys.Add(k);
		// Clearing Topics can null the selection through the view's binding, so the selection is
		// saved first.
		HelpTopic? keep = SelectedTopic;
		Topics.Clear();
		foreach (HelpTopic t in AllTopics.Where(t => Matches(words, [t.Title, .. t.Steps])))
			Topics.Add(t);
		// The previous topic stays selected only if it still matches. Otherwise the first match is
		// selected, or null when nothing matches.
		SelectedTopic = keep != null && Topics.Contains(keep) ? keep : Topics.FirstOrDefault();
		// Invariant culture keeps the counts free of locale digit grouping, so a screen reader
		// reads the same text on every till.
		ResultText = words.Length > 0
			? string.Create(CultureInfo.InvariantCulture, $"{Keys.Count} keys and {Topics.Count} how-tos match \"{string.Join(' ', words)}\".")
			: string.Create(CultureInfo.InvariantCulture, $"{Keys.Count} keys on this screen, {Topics.Count} how-tos.");
	}

	/// <summary>
	/// When there are no words, All is true, so every key and every topic matches.
	/// </summary>
	private static bool Matches(string[] words, params string[] fields) =>
		words.All(w => fields.Any(f => f.Contains(w, StringComparison.OrdinalIgnoreCase)));
}
