using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Site;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// The wait while the site is told about this computer's place, up to a set
/// time. It closes on its own with the site's answer, or with no answer when
/// the wait runs out, is cancelled, or the call fails.
/// </summary>
public sealed class TellingSiteViewModel : MessageViewModel
{
    private readonly Func<CancellationToken, Task<PairingRelease>> _release;
    private readonly TimeSpan _wait;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>What the site answered; no answer until it does.</summary>
    public PairingRelease Outcome { get; private set; } = PairingRelease.NoAnswer;

    /// <summary>The wait itself, once begun.</summary>
    public Task Running { get; private set; }

    /// <summary>What went wrong, other than the wait being stopped.</summary>
    public Exception? Problem { get; private set; }

    public TellingSiteViewModel(Func<CancellationToken, Task<PairingRelease>> release, TimeSpan wait, string message)
        : base("Telling GALBERIX's site", message)
    {
        _release = release;
        _wait = wait;
        Running = Task.CompletedTask;
    }

    public void Begin()
    {
        // Closing the dialog by any means, including Esc, cancels the call; a close after the wait
        // has ended is absorbed by the catch below.
        CloseRequested += (_, _) => _stop.Cancel();
        Running = RunAsync();
    }

    private async Task RunAsync()
    {
        // Yields first so Begin returns before the call starts and Running is set before any
        // result arrives.
        await Task.Yield();
        try
        {
            // The timeout and a user close share one token, so both surface as
            // OperationCanceledException.
            _stop.CancelAfter(_wait);
            Outcome = await _release(_stop.Token);
        }
        catch (Exception e)
        {
            // Cancellation by time or by the user leaves Problem null; only other failures are
            // kept.
            Problem = e is OperationCanceledException ? null : e;
            Outcome = PairingRelease.NoAnswer;
        }
        finally
        {
            // Accept runs on every outcome, so the dialog always closes itself; the source is
            // disposed after, once nothing can cancel it.
            Accept();
            _stop.Dispose();
        }
    }

    protected override IReadOnlyList<RailAction> BuildActions() => new[]
    {
        new RailAction("Esc", "Don't wait", new RelayCommand(Cancel), RailTone.Caution)
        {
            Help = "Goes back without waiting for GALBERIX's site. The owner can free this computer's place on the Registers page."
        }
    };
}
