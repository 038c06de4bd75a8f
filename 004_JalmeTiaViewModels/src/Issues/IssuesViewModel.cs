/*
 * Shows the shop's published issues and ideas merged with this register's own queued reports, and
 * ends by recording a choice and closing itself. The constructor fills the list at once from
 * whatever the desk already holds, then starts a fetch that is exposed as Loaded. Refresh, Send
 * now and the simulated-offline toggle all finish in Rebuild. Rebuild reloads the rows, restores
 * the highlight, and raises the change notices that the computed properties and command states
 * rely on. While a reason for holding reporting is set, the list stays visible but New report and
 * Me too are both disabled and blocked.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Data.Issues;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Issues;

/// <summary>
/// The shop's issues and ideas - the list GALBERIX publishes, with this register's own reports joined
/// in, and the two things it offers: file a new one, or add a "me too" to one already listed.
/// </summary>
public sealed partial class IssuesViewModel : DialogViewModel
{
    /// <summary>Why a register that can't sell files no reports.</summary>
    public const string ViewerHeld =
        "This register can't sell, so it sends no report to GALBERIX. Report it from another register, or call GALBERIX.";

    private readonly IssueDesk _desk;
    private readonly IClock _clock;
    private readonly bool _developerOptions;
    private readonly string? _reportingHeld;

    public ObservableCollection<IssueRow> Rows { get; } = new();

    /// <param name="reportingHeld">
    /// Why this register can't file a report or a "me too" now, or null when it can. The list
    /// itself is still shown.
    /// </param>
    public IssuesViewModel(IssueDesk desk, IClock clock, bool developerOptions = false,
        string? reportingHeld = null)
    {
        _developerOptions = developerOptions;
        _reportingHeld = reportingHeld;
        ArgumentNullException.ThrowIfNull(desk);
        ArgumentNullException.ThrowIfNull(clock);
        _desk = desk;
        _clock = clock;

        // Only the can-execute check disables this command; Choose repeats the same check, so a
        // direct call is also refused.
        NewReportCommand = new RelayCommand(() => Choose(IssueListChoice.NewReport),
            () => _reportingHeld is null);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // This is enabled only while the queue holds unsent reports; Rebuild re-evaluates it after
        // every refresh or send.
        SendNowCommand = new AsyncRelayCommand(SendNowAsync, () => _desk.Queue.Waiting().Count > 0);
        MeTooCommand = new RelayCommand(ChooseMeToo, CanMeToo);
        OfflineCommand = new RelayCommand(ToggleOffline, () => OffersOfflineSwitch);

        // The synchronous Rebuild shows cached data before the fetch ends. Any failure of that
        // first fetch is held in the Loaded task rather than thrown here.
        Rebuild();
        Loaded = RefreshAsync();
    }

    public override string Title => "Issues and ideas";

    public Task Loaded { get; }

    [ObservableProperty]
    public partial IssueRow? SelectedRow { get; set; }

    [ObservableProperty]
    public partial string StatusLine { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsOffline { get; private set; }

    public IssueListChoice Choice { get; private set; }

    /// <summary>The row a "me too" was chosen for, when <see cref="Choice"/> is <see cref="IssueListChoice.MeToo"/>.</summary>
    public IssueRow? ChosenForMeToo { get; private set; }

    /// <summary>
    /// HasOpenItems and Summary are computed from Rows on every read and raise no change of their
    /// own, so Rebuild announces them explicitly.
    /// </summary>
    public bool HasOpenItems => Rows.Any(r => r.IsOpen);

    /// <summary>
    /// The first thing a cashier reads: why reporting is held when it is, otherwise how to add a
    /// "me too" or a new report.
    /// </summary>
    public string Intro => _reportingHeld ?? (HasOpenItems
        ? "Check whether it's already here - select it and press Alt-M (Me too) - or press N for a new report."
        : "No open issues or ideas - press N to report one.");

    public IRelayCommand NewReportCommand { get; }

    public string Summary => string.Create(CultureInfo.InvariantCulture,
        $"{Rows.Count(r => r.IsOpen)} open, {Rows.Count(r => !r.IsOpen)} closed");

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand SendNowCommand { get; }

    public IRelayCommand MeTooCommand { get; }

    /// <summary>
    /// The switch needs both developer options and a channel that is the simulated one; against a
    /// real channel it never appears.
    /// </summary>
    public bool OffersOfflineSwitch =>
        _developerOptions && _desk.Channel is ISimulatedIssueChannel;

    public IRelayCommand OfflineCommand { get; }

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var actions = new List<RailAction>
        {
            new("N", "File a new issue", NewReportCommand, RailTone.Primary)
            {
                Help = "Opens the report form, for a problem or an idea that is not on the list yet.",
            },
            new("Alt+M", "Me too", MeTooCommand, RailTone.Positive)
            {
                Help = "Adds your \"me too\" to the highlighted open item, with this register's diagnostics, instead of a new report.",
            },
            new("F5", "Refresh", RefreshCommand, RailTone.Search)
            {
                Help = "Fetches the company's list from the issue site again.",
            },
            new("Alt+S", "Send now", SendNowCommand, RailTone.Normal)
            {
                Help = "Sends every saved report of ours now, rather than at its next try. It goes by itself anyway.",
            },
        };

        // This is checked once, when the actions are built, so the Alt+O entry depends on the
        // state at that moment.
        if (OffersOfflineSwitch)
        {
            actions.Add(new RailAction("Alt+O", "Simulated offline on/off", OfflineCommand,
                RailTone.Caution)
            {
                Help = "Takes the simulated issue site offline, or brings it back, to show reports queueing.",
            });
        }

        actions.Add(new RailAction("Esc", "Close", new RelayCommand(Cancel), RailTone.Normal)
        {
            Help = "Closes the list and goes back to the sale screen.",
        });

        // Not shown on the rail: moving the highlight through the list.
        actions.Add(new RailAction("Up", "Previous", new RelayCommand(() => Move(-1)), RailTone.Normal, ShowOnRail: false)
        {
            Help = "Highlights the item above; its details show on the right.",
        });
        actions.Add(new RailAction("Down", "Next", new RelayCommand(() => Move(1)), RailTone.Normal, ShowOnRail: false)
        {
            Help = "Highlights the item below; its details show on the right.",
        });
        actions.Add(new RailAction("PageUp", "Page up", new RelayCommand(() => Move(-10)), RailTone.Normal, ShowOnRail: false)
        {
            Help = "Moves ten items up.",
        });
        actions.Add(new RailAction("PageDown", "Page down", new RelayCommand(() => Move(10)), RailTone.Normal, ShowOnRail: false)
        {
            Help = "Moves ten items down.",
        });
        // Home and End pass the full row count, which Move clamps to the first or last index.
        actions.Add(new RailAction("Home", "First", new RelayCommand(() => Move(-Rows.Count)), RailTone.Normal, ShowOnRail: false)
        {
            Help = "Highlights the first item.",
        });
        actions.Add(new RailAction("End", "Last", new RelayCommand(() => Move(Rows.Count)), RailTone.Normal, ShowOnRail: false)
        {
            Help = "Highlights the last item.",
        });

        return [.. actions];
    }

    /// <summary>
    /// The target index is clamped into the list. With no highlight, at is -1 and Down lands on row
    /// 0. With 5 rows, at 3 plus PageDown gives 13, which clamps to 4.
    /// </summary>
    public void Move(int by)
    {
        // An empty list must return here, because Math.Clamp throws when its maximum, Rows.Count -
        // 1, falls below its minimum.
        if (Rows.Count == 0)
        {
            return;
        }

        var at = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        SelectedRow = Rows[Math.Clamp(at + by, 0, Rows.Count - 1)];
    }

    public async Task RefreshAsync()
    {
        await _desk.RefreshAsync();
        Rebuild();
    }

    /// <summary>
    /// The refresh after sending lets items that have just been published replace the local "Sent"
    /// rows, before Rebuild redraws the list.
    /// </summary>
    private async Task SendNowAsync()
    {
        await _desk.Sender.SendAllNowAsync();
        await _desk.RefreshAsync();
        Rebuild();
    }

    private void ToggleOffline()
    {
        if (!OffersOfflineSwitch)
        {
            return;
        }

        if (_desk.Channel is ISimulatedIssueChannel simulated)
        {
            simulated.Offline = !simulated.Offline;
            // The refresh is started without awaiting it, so the list redraws whenever that fetch
            // completes.
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Me too needs an open row with a published id. Rows built from waiting reports carry a null
    /// ItemId, so they never qualify.
    /// </summary>
    private bool CanMeToo() =>
        _reportingHeld is null && SelectedRow is { IsOpen: true, ItemId: not null, IsWaiting: false };

    private void ChooseMeToo()
    {
        if (MeTooCommand.CanExecute(null))
        {
            // The row is stored before Choose closes the dialog, so the caller can read it
            // afterwards.
            ChosenForMeToo = SelectedRow;
            Choose(IssueListChoice.MeToo);
        }
    }

    private void Choose(IssueListChoice choice)
    {
        // The default choice still closes even while reporting is held; any reporting choice is
        // dropped and the dialog stays open.
        if (_reportingHeld is not null && choice != default)
        {
            return;
        }

        Choice = choice;
        Close(true);
    }

    private void Rebuild()
    {
        // The highlight is captured before Clear, because the old row instances are discarded.
        var keep = SelectedRow;
        Rows.Clear();
        foreach (var row in IssueRows.Build(_desk.Items, _desk.Queue.Waiting(), _desk.Queue.Sent()))
        {
            Rows.Add(row);
        }

        // The rows are rebuilt, so find the highlighted one again by its id, or by its title and time.
        SelectedRow = (keep is null ? null : Rows.FirstOrDefault(r => r.ItemId is not null && r.ItemId == keep.ItemId))
            ?? (keep is null ? null : Rows.FirstOrDefault(r => r.Title == keep.Title && r.When == keep.When))
            ?? Rows.FirstOrDefault();

        IsOffline = false;
        StatusLine = DescribeState();
        // These computed properties and both command states depend on the new rows, the queue and
        // the selection.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasOpenItems));
        OnPropertyChanged(nameof(Intro));
        SendNowCommand.NotifyCanExecuteChanged();
        MeTooCommand.NotifyCanExecuteChanged();
    }

    private string DescribeState() => _desk.ListUpdatedAt is { } at
        ? "The shop's list as of " + At(at) + "."
        : "The shop's list hasn't been fetched yet.";

    /// <summary>
    /// A time from the clock's current day shows only hours and minutes. Any other day adds
    /// weekday, day and month, always in invariant culture so names stay fixed.
    /// </summary>
    private string At(DateTimeOffset at) =>
        at.ToString(at.Date == _clock.Now.Date ? "HH:mm" : "ddd d MMM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Me too's availability depends on the highlighted row, so every selection change re-evaluates
    /// it.
    /// </summary>
    partial void OnSelectedRowChanged(IssueRow? value) => MeTooCommand.NotifyCanExecuteChanged();
}
