using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// One place a backup can be taken from, as the choice dialog lists it — a folder, or one Google Drive.
/// <see cref="Key"/> is the digit that takes it, <see cref="Choice"/> is what the answer carries home.
/// </summary>
public sealed record BackupSourceOption(string Key, IBackupSource Source)
{
    /// <summary>What the options name it — the folder, or the Google account.</summary>
    public string Label => Source.Name;

    /// <summary>Whether it can be used at all right now. An option that is not still appears, and says why.</summary>
    public bool Ready => Source.NotReady is null;

    /// <summary>What using it would mean — or, when it cannot be used, why not.</summary>
    public string Means => Source.NotReady ?? Source.Means;

    /// <summary>Never set apart.</summary>
    public bool SetApart => false;

    public string AccessibleName => Ready ? Label : $"{Label}, not available: {Source.NotReady}";

    public object Choice => Source;
}

/// <summary>
/// Asks where the backup is — which folder, or which Google account — and <b>reports each one as it
/// finds out what it holds</b>.
///
/// Each ready option is asked in turn while the dialog is up, one at a time, each line landing as it is
/// known. <see cref="Running"/> is the whole of that, for whoever has to wait for it to finish.
/// </summary>
public sealed partial class BackupSourceChoiceViewModel : DialogViewModel
{
    private CancellationTokenSource? _asking;

    /// <summary>Said plainly, for the person at the till. Kept a constant so the page's heading and this
    /// can never drift apart.</summary>
    public const string Heading = "Where is the backup?";

    public BackupSourceChoiceViewModel(
        IReadOnlyList<IBackupSource> sources,
        DialogBranding? branding = null)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // Each one is keyed by its place in the list, counting from 1, so the key is the digit that takes it.
        var options = new List<BackupSourceOption>();
        // Keys start at "1": three sources give "1", "2" and "3". From the tenth source on the key
        // is two digits, and the D and NumPad gestures built from it would not match one key
        // press.
        options.AddRange(sources.Select(
            (s, i) => new BackupSourceOption((i + 1).ToString(CultureInfo.InvariantCulture), s)));

        Options = [.. options];
        // Opens on the first ready place; when none is ready the first is still highlighted, and
        // with no sources at all Highlighted is null.
        Highlighted = Options.FirstOrDefault(o => o.Ready) ?? Options.FirstOrDefault();
        Branding = branding;

        // Closing the dialog cancels its work: nobody should be left waiting on a scan, or holding its
        // connection, once the dialog is gone.
        CloseRequested += (_, _) => _asking?.Cancel();
    }

    /// <summary>What the tab and the window title call it.</summary>
    public override string Title => "Restore this shop from a backup";

    public override DialogBranding? Branding { get; }

    /// <summary>The paragraph that sits just below the title.</summary>
    public static string Lead => "Choose where to restore this shop from.";

    public IReadOnlyList<BackupSourceOption> Options { get; }

    [ObservableProperty] public partial BackupSourceOption? Highlighted { get; set; }

    /// <summary>Why the place last taken cannot be used. Empty until there is something to say.</summary>
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;

    /// <summary>What each ready place says it holds, one line each, in the column set apart to the right
    /// of the options.</summary>
    [ObservableProperty] public partial string KeyNote { get; private set; } = string.Empty;

    /// <summary>
    /// Asks each ready place, one after another, what it holds (<see cref="Running"/>). A scan already
    /// running is cancelled first.
    /// </summary>
    public void Begin()
    {
        _asking?.Cancel();
        // The old source is disposed right after it is cancelled, so a scan still unwinding sees a
        // cancelled token and leaves through its cancellation catch.
        _asking?.Dispose();
        _asking = new CancellationTokenSource();
        // Running is replaced on every Begin; a caller awaiting the old task sees it end early,
        // because its token was cancelled just before.
        Running = AskAsync(_asking.Token);
    }

    /// <summary>The scan Begin started, or an already finished task.</summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    private async Task AskAsync(CancellationToken cancel)
    {
        var lines = new List<string>();
        foreach (var option in Options.Where(o => o.Ready))
        {
            string? line;
            // Sources are awaited one at a time, so one slow place holds back the lines of every
            // place listed after it.
            try { line = await option.Source.KeyNoteAsync(cancel); }
            // Closing is the same on every view: leave.
            catch (OperationCanceledException) { return; }
            // A place that cannot be read is left out of the note.
            catch (Exception) { line = null; }
            // A source that answers null, blank or whitespace adds no line, exactly as one that
            // throws.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            lines.Add($"{option.Label}: {line}");
            // KeyNote is rebuilt from the whole list each time, so the column grows one place at a
            // time as answers arrive.
            KeyNote = string.Join("\n", lines);
        }
    }

    /// <summary>The place the operator took; null until one was.</summary>
    public IBackupSource? Chosen { get; private set; }

    /// <summary>Keyboard and touch both land here. A place that cannot be used right now says why, where
    /// the dialog can still do something, rather than closing to a restore that could not succeed.</summary>
    public void Take(BackupSourceOption? option)
    {
        if (option is null)
        {
            return;
        }

        Highlighted = option;

        if (!option.Ready)
        {
            // The highlight moves to the refused place before Message explains it, so the reason
            // sits next to the option it concerns.
            Message = $"{option.Label}: {option.Source.NotReady}";
            return;
        }

        Chosen = option.Source;
        Accept();
    }

    /// <summary>Take, as a command — a touch on an option passes it.</summary>
    public IRelayCommand<BackupSourceOption?> TakeCommand => _take ??= new RelayCommand<BackupSourceOption?>(Take);

    private IRelayCommand<BackupSourceOption?>? _take;

    private void Move(int by)
    {
        if (Options.Count == 0)
        {
            return;
        }

        // With nothing highlighted, at is -1, so Down lands on the first place and Up is clamped
        // to it.
        var at = Highlighted is null ? -1 : Options.ToList().IndexOf(Highlighted);
        // The clamp stops at both ends instead of wrapping round.
        Highlighted = Options[Math.Clamp(at + by, 0, Options.Count - 1)];
    }

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var actions = new List<RailAction>();

        foreach (var option in Options)
        {
            // Each digit gets its own command, capturing this pass's option, so the top-row key
            // and the number-pad key take the same place.
            var take = new RelayCommand(() => Take(option));

            // The key hint is the option's digit; the help says what taking it means, or why it cannot
            // be taken yet.
            var means = option.Ready ? option.Source.Means : $"Not available yet: {option.Source.NotReady}";
            actions.Add(new RailAction($"D{option.Key}", option.Label, take, RailTone.Normal, false, option.Key) { Help = means });
            actions.Add(new RailAction($"NumPad{option.Key}", option.Label, take, RailTone.Normal, false, option.Key) { Help = means });
        }

        actions.Add(new RailAction("Up", "Previous place", new RelayCommand(() => Move(-1)), RailTone.Normal, false)
            { Help = "Highlights the place above." });
        actions.Add(new RailAction("Down", "Next place", new RelayCommand(() => Move(1)), RailTone.Normal, false)
            { Help = "Highlights the place below." });
        actions.Add(new RailAction("Enter", "Restore from the highlighted place",
            new RelayCommand(() => Take(Highlighted)), RailTone.Primary, true)
            { Help = "Lists the backups in the highlighted place, newest first - the same as its digit, or a click on it." });
        actions.Add(new RailAction("Esc", "Back", new RelayCommand(Cancel), RailTone.Normal, true)
            { Help = "Goes back without restoring anything." });

        return actions;
    }
}
