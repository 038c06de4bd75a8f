namespace JalmeTia.ViewModels.Sync;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Site;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Site;
using JalmeTia.ViewModels.Infrastructure;

// Waits for the owner to follow the link in the email the site sent them. Nothing changes until the link is followed.
// The site is asked every few seconds, and F5 asks it once more between those. Esc stops waiting, and the fresh start is
// then cancelled on the site, so the link in the owner's email no longer works.
public sealed partial class FreshStartWaitViewModel : DialogViewModel
{
    // Every few seconds: not so often as to hammer the site, nor so rarely as to leave the person at this computer waiting long.
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);

    readonly IShopSite _site;
    readonly FreshStartAsked _asked;
    /// <summary>
    /// The wait is injectable so the poll can be driven without real time passing; by default it is
    /// Task.Delay.
    /// </summary>
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    readonly CancellationTokenSource _run = new();
    Task _loop = Task.CompletedTask;
    Task _check = Task.CompletedTask;

    bool _checking;
    bool _askedByHand;

    [ObservableProperty]
    public partial string Status { get; private set; } = "Waiting for the owner to follow the link.";

    // What the site says has happened, once the owner has followed the link.
    public StartedFresh? Done { get; private set; }

    // What the site says, when the fresh start ended without being confirmed.
    public FreshStartState? Ended { get; private set; }

    public FreshStartWaitViewModel(IShopSite site, FreshStartAsked asked,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(asked);

        _site = site;
        _asked = asked;
        _delay = delay ?? Task.Delay;

        CheckNowCommand = new AsyncRelayCommand(
            CheckNowAsync,
            () => Result == null && !_checking && !_askedByHand);

        // Closing the dialog by any route stops the poll and any check in flight through the
        // shared token.
        CloseRequested += (_, _) => _run.Cancel();
    }

    public override string Title => "Start this shop fresh";

    public string Message =>
        "Fabrikam's site has emailed the owner" +
        (_asked.SentTo is not { Length: > 0 } to ? string.Empty : " (" + to + ")") +
        " a link to confirm starting this shop fresh. Nothing is changed until it is " +
        "followed. Check the owner's email and follow the link, then wait here: this " +
        "computer goes on by itself. The link works until " +
        _asked.ExpiresAt.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture) + ".";

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand CheckNowCommand { get; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F5", "Check now", CheckNowCommand)
        {
            Help = "Asks Fabrikam's site now whether the owner has followed the link in the email (it is asked every few seconds anyway; F5 once between those).",
        },
        new RailAction("Esc", "Stop waiting", new RelayCommand(Cancel), RailTone.Caution)
        {
            Help = "Stops waiting and cancels the fresh start on Fabrikam's site, so the link in the owner's email no longer works. Nothing is changed. Alt-N asks again.",
        },
    ];

    public void Begin() => _loop = LoopAsync(_run.Token);

    async Task LoopAsync(CancellationToken cancel)
    {
        // Stops as soon as a result is set, so no poll runs after the dialog has closed.
        while (!cancel.IsCancellationRequested && Result == null)
        {
            try
            {
                await _delay(PollEvery, cancel);
            }
            catch (OperationCanceledException)
            {
                // A stopped wait ends the loop quietly; FinishAsync awaits this task and must not
                // see it fault.
                return;
            }

            // F5 may be used once between two polls.
            _askedByHand = false;
            // The poll awaits its own check, so two polls never overlap; a check already running
            // from F5 makes this one do nothing.
            await CheckAsync(cancel);
        }
    }

    async Task CheckNowAsync()
    {
        if (_askedByHand)
        {
            return;
        }

        // Marked before asking, so a second F5 before the next poll asks nothing.
        _askedByHand = true;
        await CheckAsync(_run.Token);
    }

    // One check at a time, whoever asked: the poll or a hand. A check that cannot reach the site says so in the status,
    // and the poll tries again a few seconds later.
    Task CheckAsync(CancellationToken cancel)
    {
        if (_checking || Result != null)
        {
            return Task.CompletedTask;
        }

        // Kept so FinishAsync can wait for the last check before it asks the site to cancel.
        return _check = AskAsync(cancel);
    }

    async Task AskAsync(CancellationToken cancel)
    {
        _checking = true;
        // The command's enabled state depends on _checking, so it is refreshed on both edges of a
        // check.
        CheckNowCommand.NotifyCanExecuteChanged();

        try
        {
            Settle(await _site.FreshStartStateAsync(_asked.RequestId, cancel));
        }
        catch (OperationCanceledException)
        {
            // Stopping.
        }
        catch (BackupDestinationException e)
        {
            Status = "Fabrikam's site could not be asked just now (" + e.Message + "). Still waiting.";
        }
        finally
        {
            // Cleared even when the site throws or the wait is cancelled, or F5 and the poll would
            // stay blocked for good.
            _checking = false;
            CheckNowCommand.NotifyCanExecuteChanged();
        }
    }

    // Pending keeps waiting; confirmed closes this with what the site retired; anything else closes this unconfirmed.
    void Settle(FreshStartState state)
    {
        // A check can end after the dialog was closed by Esc or by an earlier answer; a second
        // Close must not follow.
        if (Result != null)
        {
            return;
        }

        switch (state.Standing)
        {
            case FreshStartStanding.Waiting:
                Status = "Waiting for the owner to follow the link.";
                break;

            case FreshStartStanding.Confirmed:
                Done = state.Retired;
                Status = "The owner confirmed it.";
                Close(true);
                break;

            default:
                Ended = state;
                Close(false);
                break;
        }
    }

    // Stops the polling and gives the outcome: what the site already said, or else the site's answer to cancelling
    // the fresh start. Null when the site could not be reached to cancel it.
    public async Task<FreshStartState?> FinishAsync()
    {
        // Cancel first, then wait for the loop and the last check, so nothing sets Done or Ended
        // after the checks below.
        await _run.CancelAsync();
        await _loop;
        await _check;

        // Already settled, by the site saying it was confirmed.
        if (Done is { } done)
        {
            // Rebuilt from Done, since only the retired part of the site's answer was kept.
            return new FreshStartState(FreshStartStatus.Done, null, done);
        }

        // Already settled the other way.
        if (Ended is { } ended)
        {
            return ended;
        }

        // Stopped before the site said: cancel it there. If the owner confirmed meanwhile, the site's answer says so.
        try
        {
            // Not given the run token: it is already cancelled, and this call must still reach the
            // site.
            var now = await _site.CancelFreshStartAsync(_asked.RequestId);
            // The owner may have confirmed after the last poll, so the cancel's answer can still
            // carry what was retired.
            if (now.Retired is { } retired)
            {
                Done = retired;
            }

            return now;
        }
        catch (BackupDestinationException)
        {
            // Only this failure gives null; other exceptions pass to the caller.
            return null;
        }
    }

    // Until when the link in the owner's email works, as the site said.
    public DateTimeOffset ExpiresAt => _asked.ExpiresAt;
}
