using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Data.Update;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Updates;

/// <summary>
/// The update chance owned by one screen: the desk works one out, and the offer waits here to be
/// taken on the bottom rail of the screen. Nothing here is written down; closing the program takes
/// it away. Alt-U takes it - it appears only while the press can do something.
/// </summary>
public sealed partial class UpdateAtHand : ObservableObject, IDisposable
{
    public const string Gesture = "Alt+U";

    public const string SaleOnScreen =
        "A sale is on the register's screen: finish it or clear it first - updating closes the register.";

    public const string OutcomeTitle = "Update";

    public const string HoldWhy = "It may fix what keeps this register waiting here.";

    public const string ViewerWhy = "It may fix what stops this register selling.";

    public const string VersionWhy =
        "This register needs it to sell again: the shop's other registers run a newer version.";

    public const string SetupWhy = "It may fix a problem setting this computer up.";
    private readonly IUpdateDesk? _desk;
    private readonly IDialogService _dialogs;
    private readonly SynchronizationContext? _screen;

    /// <summary>The refresh the desk's latest change started.</summary>
    public Task Refreshing { get; private set; } = Task.CompletedTask;

    /// <summary>One desk read at a time - the desk's change signal and a screen's own refresh can
    /// pile on top of each other otherwise.</summary>
    private readonly SemaphoreSlim _reading = new(1, 1);
    private readonly Func<string> _why;
    private Task? _offering;
    private bool _starting;

    /// <summary>
    /// Desk may be null: then no offer is ever read or worked out, and the press stays disabled.
    /// The synchronization context is captured here, so construct this on the screen's thread; desk
    /// changes are posted back to it.
    /// </summary>
    public UpdateAtHand(IUpdateDesk? desk, IDialogService dialogs, Func<string> why)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(why);
        _desk = desk;
        _dialogs = dialogs;
        _why = why;
        _screen = SynchronizationContext.Current;
        // The press is enabled only while an offer stands, no install is already under way and the
        // counter is idle; each of these must raise NotifyCanExecuteChanged when it changes, or
        // the rail keeps a stale state.
        UpdateNowCommand = new AsyncRelayCommand(UpdateNowAsync, () => Ready is not null && !_starting && MayStart());
        if (_desk is not null)
        {
            _desk.Changed += OnDeskChanged;
        }
    }

    /// <summary>The sentence <see cref="Note"/> carries to say why the update is offered.</summary>
    public string Why => _why();

    /// <summary>The screen's reason changed: tell the note so it redraws.</summary>
    public void WhyChanged() => OnPropertyChanged(nameof(Note));

    /// <summary>Whether the screen is free to restart: a press can arrive with a sale on the
    /// screen and must answer in words, not by closing under it. The counter screen watches its
    /// own sale and passes a real test.</summary>
    public Func<bool>? CounterIdle { get; init; }

    /// <summary>
    /// With no idle test given, the screen counts as always free to restart.
    /// </summary>
    private bool MayStart() => CounterIdle?.Invoke() ?? true;

    /// <summary>The offer as a rail action, or null while there is none.</summary>
    public RailAction? Key { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UpdateNowCommand)), NotifyPropertyChangedFor(nameof(IsReady), nameof(Note), nameof(Key))]
    public partial UpdateOffer? Ready { get; private set; }

    /// <summary>
    /// Keeps the same rail action while the version is unchanged, so a re-read of an equal offer
    /// does not swap the rail's object; a new version builds a fresh one.
    /// </summary>
    partial void OnReadyChanged(UpdateOffer? value)
    {
        Key = value is null
            ? null
            : Key is { } key && key.Label == "Update to " + value.Version
                ? key
                : new RailAction(Gesture, "Update to " + value.Version, UpdateNowCommand, RailTone.Primary)
                {
                    Help = $"Installs Contoso-Mall-Manager {value.Version}, downloaded from Contoso's site and checked: the program closes, installs it "
                        + "and opens again by itself in a minute or two. Nothing is lost. Not while a sale is on the screen."
                };
    }

    public bool IsReady => Ready is not null;

    /// <summary>The rail's one sentence: a version is there to take.</summary>
    public string Note => Ready is { } ready ? Words(ready, Why) : string.Empty;

    /// <summary>The sentence built out of an offer and its reason.</summary>
    public static string Words(UpdateOffer ready, string why)
    {
        ArgumentNullException.ThrowIfNull(ready);
        return string.Join(" ",
            new[]
            {
                $"A newer version, {ready.Version}, is ready to install.",
                why,
                "Alt-U installs it: the program closes and opens again by itself in a minute or two, with nothing lost.",
            }.Where(part => part.Length > 0));
    }

    public IAsyncRelayCommand UpdateNowCommand { get; }

    /// <summary>Set the moment the helper has been handed the install: the register is to close
    /// itself. The shell closes on its <see cref="Restarting"/> event.</summary>
    public bool HandedOver { get; private set; }

    public event EventHandler? Restarting;

    /// <summary>Asks the desk for its standing offer: <see cref="Ready"/> is it.</summary>
    public Task RefreshAsync()
        => _desk is not null ? ReadAsync(_desk) : Task.CompletedTask;

    /// <summary>
    /// The gate is released in finally, so a failing desk read still lets the next read through.
    /// </summary>
    private async Task ReadAsync(IUpdateDesk desk)
    {
        await _reading.WaitAsync();
        try
        {
            Ready = desk.Ready();
        }
        finally
        {
            _reading.Release();
        }
    }

    /// <summary>Works out an offer for a register that has none yet, once its
    /// <paramref name="idle"/> test passes and nothing else is looking already.</summary>
    public Task OfferIfIdleAsync(Func<bool> idle)
    {
        ArgumentNullException.ThrowIfNull(idle);
        // A look already running is returned as is, so repeated ticks share one desk call instead
        // of stacking waits on the gate.
        var pending = _offering;
        return pending is { IsCompleted: false }
            ? pending
            : _desk is not null && idle()
                ? _offering = OfferAsync(_desk, idle)
                : Task.CompletedTask;
    }

    private async Task OfferAsync(IUpdateDesk desk, Func<bool> idle)
    {
        await _reading.WaitAsync();
        try
        {
            // An offer already standing wins; the desk is not asked again.
            if (Ready is not null)
            {
                return;
            }

            // The desk checks with the site on its own round; this only reads what it has to offer.
            var offer = desk.Offer();
            // Idle is tested again: a sale may have opened meanwhile, in which case the offer is
            // dropped rather than shown.
            if (offer is null || !idle())
            {
                return;
            }

            Ready = offer;
        }
        finally
        {
            _reading.Release();
        }
    }

    private async Task UpdateNowAsync()
    {
        if (_desk is null || Ready is null)
        {
            return;
        }

        // Checked again at press time, because the key can arrive after the sale opened since the
        // command's state was last raised.
        if (!MayStart())
        {
            await _dialogs.ShowAsync(new MessageViewModel(OutcomeTitle, SaleOnScreen));
            return;
        }

        await StartAsync(_desk);
    }

    /// <summary>Runs the install: on a handover the register closes; otherwise the desk's words
    /// are shown and the offer is read again.</summary>
    private async Task StartAsync(IUpdateDesk desk)
    {
        // Set before the await so a second press during the install finds the command disabled.
        _starting = true;
        UpdateNowCommand.NotifyCanExecuteChanged();
        try
        {
            var outcome = await desk.StartUpdateAsync();
            if (outcome.Started)
            {
                // Set before raising Restarting so the shell's handler already sees the handover.
                HandedOver = true;
                Restarting?.Invoke(this, EventArgs.Empty);
                return;
            }

            await _dialogs.ShowAsync(new MessageViewModel(OutcomeTitle, outcome.Said));
            // A refused install re-reads the standing offer, which may now be gone or changed.
            await RefreshAsync();
        }
        finally
        {
            _starting = false;
            UpdateNowCommand.NotifyCanExecuteChanged();
        }
    }

    private void OnDeskChanged(object? sender, EventArgs e)
    {
        var screen = _screen;
        // With no captured context, or already on it, refresh inline; otherwise post, so Ready
        // changes only on the screen's thread.
        if (screen is null || SynchronizationContext.Current == screen)
        {
            Refreshing = RefreshAsync();
            return;
        }
        screen.Post(_ => Refreshing = RefreshAsync(), null);
    }

    /// <summary>
    /// Only unhooks the desk event; the gate is not disposed, so a read in flight can still release
    /// it.
    /// </summary>
    public void Dispose()
    {
        if (_desk is not null)
        {
            _desk.Changed -= OnDeskChanged;
        }
    }
}
