using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Issues;
using JalmeTia.Core.Payments;
using JalmeTia.Data.Issues;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Issues;

/// <summary>
/// Sending a new report, or a "me too" against an item chosen from the list
/// (<see cref="IssuesViewModel"/>).
///
/// Opening it prepares the report with an empty body. The screen and invoice the issue came
/// from are the register's state as it stood when the dialog opened.
/// </summary>
public sealed partial class ReportIssueViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly IssueContext _context;

    /// <summary>
    /// The register's existing issues about the same thing, best match first and at most three,
    /// with a number each for the keyboard. Ranked again from the text each time it changes.
    /// </summary>
    public ObservableCollection<SimilarIssueRow> Similar { get; } = [];

    /// <summary>
    /// Pictures to send with the report - the shelf that is out, the label that won't print -
    /// numbered the way the window shows them, so Ctrl-1 ... Ctrl-3 removes one. Empty, the
    /// report goes without pictures.
    /// </summary>
    public ObservableCollection<IssuePictureRow> Pictures { get; } = [];

    public ReportIssueViewModel(RegisterServices services, IssueContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);
        _s = services;
        _context = context;
        // Started here and not awaited; the list is ranked once the fetch is done, against
        // whatever has been typed by then.
        Loaded = RefreshListAsync();
    }

    public override string Title => "Report a problem or suggest an idea";

    public System.Threading.Tasks.Task Loaded { get; }

    /// <summary>The body, which starts empty.</summary>
    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    partial void OnTextChanged(string value)
    {
        // Any refusal is about text that has just changed, so it is cleared rather than left
        // standing against new words.
        Problem = string.Empty;
        RankSimilar();
    }

    /// <summary>Problem or idea, problem the default; <see cref="IsProblem"/> and <see cref="IsIdea"/> bind to it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProblem), nameof(IsIdea))]
    public partial IssueKind Kind { get; set; }

    public bool IsProblem
    {
        get => Kind == IssueKind.Problem;
        set
        {
            // Setting false does nothing, so a radio button going off never unsets the kind; the
            // other one going on sets it.
            if (value) Kind = IssueKind.Problem;
        }
    }

    public bool IsIdea
    {
        get => Kind == IssueKind.Idea;
        set
        {
            if (value) Kind = IssueKind.Idea;
        }
    }

    /// <summary>Not said, the default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnnoying), nameof(IsBlocking), nameof(SeverityNotSaid))]
    public partial IssueSeverity Severity { get; set; }

    public bool SeverityNotSaid
    {
        get => Severity == IssueSeverity.NotSaid;
        set
        {
            if (value) Severity = IssueSeverity.NotSaid;
        }
    }

    public bool IsAnnoying
    {
        get => Severity == IssueSeverity.Annoying;
        set
        {
            if (value) Severity = IssueSeverity.Annoying;
        }
    }

    public bool IsBlocking
    {
        get => Severity == IssueSeverity.BlockingASale;
        set
        {
            if (value) Severity = IssueSeverity.BlockingASale;
        }
    }

    /// <summary>
    /// "Already reported?" and the gestures for telling it so - empty while nothing is similar.
    /// </summary>
    public string SimilarHeading => Similar.Count switch
    {
        0 => string.Empty,
        1 => "Already reported? If this is the same, Alt-1 adds your \"me too\" instead of a new report.",
        var many => $"Already reported? If one of these is the same, Alt-1 to Alt-{many} adds your \"me too\" instead of a new report.",
    };

    public string AttachedText
    {
        get
        {
            string? invoice = _context.OpenInvoice;
            return invoice is null
                ? "Attached automatically: this register, the screen (" + _context.Screen
                    + "), how the printer, drawer and card terminal stand, and the recent log. Never card numbers, customers or PINs."
                : $"Attached automatically: this register, the screen ({_context.Screen}), invoice {invoice} by number, how the printer, drawer and card terminal stand, and the recent log. Never card numbers, customers or PINs.";
        }
    }

    /// <summary>
    /// What the pictures row says - how many, and that they go with the report rather than
    /// instead of the words (<see cref="AttachedText"/>).
    /// </summary>
    public string PicturesText => Pictures.Count switch
    {
        0 => "Pictures: Ctrl-V pastes one, Ctrl-O adds one from a file - PNG or JPEG, up to 3, at most 5 MB each. Never a picture of a card: it is sent as it is.",
        1 => "1 picture. Ctrl-1 removes it; Ctrl-V or Ctrl-O adds another.",
        var n when n == IssuePictures.MaxCount => $"{n} pictures, the most a report takes. Ctrl-1 to Ctrl-{n} removes one.",
        var n => $"{n} pictures. Ctrl-1 to Ctrl-{n} removes one; Ctrl-V or Ctrl-O adds another.",
    };

    /// <summary>Said, for the rest of the world, when the message ends the dialog.</summary>
    [ObservableProperty]
    public partial string Notice { get; private set; } = string.Empty;

    /// <summary>The report that was queued when the message was accepted; null when it was dropped.</summary>
    public QueuedIssue? Submitted { get; private set; }

    /// <summary>The item a "me too" was added against, or null for a new report.</summary>
    public IssueItem? MeTooItem { get; private set; }

    protected override string AcceptLabel => "Send";

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Ctrl+Enter", "Send", new RelayCommand(Accept), RailTone.Primary, ShowOnRail: true)
        {
            Help = "Saves the report on this register and closes; it is sent in the background.",
        },
        new("Esc", "Back to the list", new RelayCommand(Cancel), RailTone.Normal, ShowOnRail: true)
        {
            Help = "Drops what was typed and goes back to the company's list of issues.",
        },
        new("Ctrl+O", "Add a picture", new RelayCommand(PickPicture), RailTone.Normal, ShowOnRail: true)
        {
            Help = "Adds a picture from a file - PNG or JPEG, up to 3, at most 5 MB each. It is sent to Tillhouse as it is: check it shows no card number or customer details.",
        },
        new("Ctrl+V", "Paste a picture", new RelayCommand(PastePicture, () => _s.Pictures.CanPaste))
        {
            Help = "Pastes a picture copied to the clipboard - a screenshot, or picture files copied in Explorer - onto the report. Copied text pastes into the box as usual.",
        },
        new("Alt+P", "Problem", new RelayCommand(() => Kind = IssueKind.Problem))
        {
            Help = "Marks it as a problem - something went wrong (the default).",
        },
        new("Alt+I", "Idea", new RelayCommand(() => Kind = IssueKind.Idea))
        {
            Help = "Marks it as an idea - a suggestion to make something easier.",
        },
        new("Alt+N", "Severity not said", new RelayCommand(() => Severity = IssueSeverity.NotSaid))
        {
            Help = "Does not say how bad it is (the default).",
        },
        new("Alt+A", "Annoying", new RelayCommand(() => Severity = IssueSeverity.Annoying))
        {
            Help = "Says it is annoying, but the sale goes on.",
        },
        new("Alt+B", "Blocking a sale", new RelayCommand(() => Severity = IssueSeverity.BlockingASale))
        {
            Help = "Says it is stopping a sale.",
        },
        .. Enumerable.Range(1, IssueSimilarity.DefaultMax).SelectMany(n => new[] { $"Alt+D{n}", $"Alt+NumPad{n}" }.Select(gesture =>
            new RailAction(gesture, $"Me too on similar item {n}", new RelayCommand(() => MeToo(n), () => Similar.Count >= n), KeyLabel: $"Alt-{n}")
            {
                Help = "Adds your \"me too\" to that similar open item instead of sending a new report.",
            })),
        .. Enumerable.Range(1, IssuePictures.MaxCount).SelectMany(n => new[] { $"Ctrl+D{n}", $"Ctrl+NumPad{n}" }.Select(gesture =>
            new RailAction(gesture, $"Remove picture {n}", new RelayCommand(() => RemovePicture(n), () => Pictures.Count >= n), KeyLabel: $"Ctrl-{n}")
            {
                Help = "Takes that picture off the report.",
            })),
    ];

    /// <summary>
    /// Adds one more picture to the report. A refusal - too big, too many, not a picture - is
    /// said in <see cref="Problem"/> and false is returned.
    /// </summary>
    public bool AddPicture(PictureFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The refusal takes the current count so the fourth picture is refused; a null refusal
        // becomes empty so Problem is never null, and an accepted picture also clears an earlier
        // refusal.
        Problem = IssuePictures.Refusal(Pictures.Count, file.Name, file.Length, file.Read, out IssuePicture? picture) ?? string.Empty;
        if (picture is null)
            return false;

        // Numbered from the count before adding, so the new row is always last and gets the next
        // number.
        Pictures.Add(new IssuePictureRow(Pictures.Count + 1, file.Name, picture));
        PicturesChanged();
        return true;
    }

    /// <summary>
    /// Removes picture <paramref name="number"/> - as shown, numbered from 1 - renumbering
    /// the rest. Anything out of range does nothing.
    /// </summary>
    [RelayCommand]
    public void RemovePicture(int number)
    {
        if (number < 1 || number > Pictures.Count) return;
        // Numbers run 1 to Count with no gaps, so matching on Number removes exactly one row; the
        // rest are renumbered so Ctrl-n keeps pointing at the row shown as n.
        var kept = Pictures.Where(p => p.Number != number).ToList();
        // Clearing and re-adding, rather than editing in place, is what makes the window see the
        // new numbers, since a row is a record and is replaced, not changed.
        Pictures.Clear();
        foreach (var (row, index) in kept.Select((row, index) => (row, index)))
            Pictures.Add(row with { Number = index + 1 });
        Problem = string.Empty;
        PicturesChanged();
    }

    /// <summary>Pastes the pictures off the clipboard.</summary>
    public void PastePicture() => AddAll(_s.Pictures.Pasted());

    /// <summary>Asks for files and adds the ones given.</summary>
    public void PickPicture() => AddAll(_s.Pictures.Pick());

    private void AddAll(IReadOnlyList<PictureFile> files)
    {
        foreach (PictureFile file in files)
        {
            // Stops at the first refusal so the reason for it stays in Problem instead of being
            // overwritten by a later file.
            if (!AddPicture(file))
                break;
        }
    }

    private void PicturesChanged()
    {
        OnPropertyChanged(nameof(PicturesText));
        RefreshActions();
    }

    private bool _reminded;

    /// <summary>
    /// A picture goes to Tillhouse as it is, with whatever is on it, so a report that has them is
    /// said once before it goes. A second Ctrl-Enter sends as it stands.
    /// </summary>
    private bool RemindFirst()
    {
        // Only a report with pictures is held back, and only once per dialog: the second
        // Ctrl-Enter finds _reminded set and sends.
        if (Pictures.Count == 0 || _reminded) return false;
        _reminded = true;
        Notice = "Check the pictures show no card numbers or customer details - they are sent to Tillhouse as they are. Press Ctrl-Enter again to send.";
        return true;
    }

    /// <summary>Adds "me too" to that numbered item rather than sending something new.</summary>
    [RelayCommand]
    public void MeToo(int number)
    {
        if (number < 1 || number > Similar.Count) return;
        // Similar is numbered from 1 on the keyboard, so item n is at index n - 1.
        SubmitMeToo(Similar[number - 1].Item);
    }

    /// <summary>
    /// Why the report or a picture was refused - a card number in the text, or a picture that
    /// won't go; empty when nothing is wrong.
    /// </summary>
    [ObservableProperty]
    public partial string Problem { get; private set; } = string.Empty;

    protected override bool OnAccepting()
    {
        // The card check comes first so text with a card number is refused before the reminder is
        // spent; either one keeps the dialog open.
        if (CardRefused() || RemindFirst()) return false;
        Submitted = _s.Issues.Submit(NewReport(meTooOf: null));
        return true;
    }

    private bool CardRefused()
    {
        Problem = CardNumberFilter.RefusalFor(Text) ?? string.Empty;
        return Problem.Length > 0;
    }

    private IssueReport NewReport(string? meTooOf) =>
        Build(_s, _context, Kind, Severity, Text, meTooOf,
              Pictures.Count == 0 ? null : [.. Pictures.Select(p => p.Picture)]);

    /// <summary>
    /// Builds a report, with the register's diagnostics attached.
    /// </summary>
    public static IssueReport Build(RegisterServices services, IssueContext context, IssueKind kind, IssueSeverity severity, string text, string? meTooOf, IReadOnlyList<IssuePicture>? pictures = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // A null text is sent as empty; the diagnostics are gathered now, at send time, with the
        // context from when the dialog opened.
        return new(Guid.NewGuid(), kind, severity, text ?? string.Empty, services.Clock.Now, meTooOf,
            IssueDiagnosticsCollector.Collect(services, context), pictures);
    }

    private void SubmitMeToo(IssueItem item)
    {
        // A "me too" passes the same card and picture checks as a new report, since it sends the
        // same text and pictures.
        if (CardRefused() || RemindFirst()) return;
        MeTooItem = item;
        Submitted = _s.Issues.Submit(NewReport(item.Id));
        Close(true);
    }

    /// <summary>Fetches what the company has outstanding, and ranks it against what is typed.</summary>
    private async System.Threading.Tasks.Task RefreshListAsync()
    {
        await _s.Issues.RefreshAsync();
        RankSimilar();
    }

    private void RankSimilar()
    {
        // Ranked from scratch each time, so the rows are always numbered 1 to at most 3 and line
        // up with Alt-1 to Alt-3.
        Similar.Clear();
        int number = 0;
        foreach (IssueMatch match in IssueSimilarity.Rank(Text, _s.Issues.Items, IssueSimilarity.DefaultMax))
            Similar.Add(new SimilarIssueRow(++number, match.Item));
        OnPropertyChanged(nameof(SimilarHeading));
        // The Alt-n and Ctrl-n actions can run only while there is a row n, so they are rechecked
        // after every change to either list.
        RefreshActions();
    }
}
