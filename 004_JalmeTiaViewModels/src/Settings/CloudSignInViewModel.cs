using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Data.Backup.Cloud;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The cashbox's own sign-in to the shop's cloud drive. Device flow over a typed code means
/// the password is never typed into the program: the owner gets a short code, enters
/// it at the address the program names, and signs in with the shop's own account.
/// </summary>
public sealed partial class CloudSignInViewModel : DialogViewModel
{
    private readonly ICloudSignIn _clouds;
    private readonly CloudProvider _provider;
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;
    private CancellationTokenSource? _run;

    public Task Running { get; private set; } = Task.CompletedTask;

    public CloudSignInViewModel(
        ICloudSignIn clouds,
        CloudProvider provider,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        ArgumentNullException.ThrowIfNull(clouds);
        _clouds = clouds;
        _provider = provider;
        // The wait can be passed in, so the polling can run without real delays; by default it is
        // Task.Delay.
        _wait = wait ?? Task.Delay;
        // Closing the dialog cancels the running wait or poll, so the loop does not keep asking
        // after the dialog is gone.
        CloseRequested += (_, _) => _run?.Cancel();
    }

    public string DriveName => _provider == CloudProvider.Google ? "Google Drive" : "OneDrive";
    public override string Title => "Connect " + DriveName + " - sign in with your own account";

    public string Purpose =>
        "The backups go to the shop's own " + DriveName + ", into a folder of this program's own: "
        + "it sees nothing else there. Sign in with the shop's own account - the one whose "
        + "drive should hold the backups. The password is typed there, never here.";

    [ObservableProperty]
    public partial string Code { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Where { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    public bool HasCode => Code.Length > 0;
    public CloudConnected? Connected { get; private set; }
    public string? Problem { get; private set; }

    public void Begin() => Running = RunAsync();

    /// <summary>
    /// Accepted only once the sign-in has actually connected. Enter asks for another code.
    /// </summary>
    protected override bool OnAccepting() => Connected is not null;

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Enter", "Ask for a new code", new RelayCommand(() =>
        {
            // A new code is asked for only after a refusal, and only once the last run has ended.
            // While a code is still waiting, Enter does nothing.
            if (Problem is not null && Running.IsCompleted) Begin();
        }), RailTone.Primary) { Help = "Asks for a new code, after the last one ran out or the sign-in was refused." },
        new("Esc", "Stop", new RelayCommand(Cancel))
        {
            Help = "Stops waiting; nothing is connected.",
        },
    ];

    /// <summary>
    /// Asks for a code, shows it, and waits for the sign-in at the address the program names.
    /// A refusal is said plainly and lets the owner ask for a new code.
    /// </summary>
    private async Task RunAsync()
    {
        // Cancels any earlier run before it starts a new one, so a second Begin never leaves two
        // loops polling the same provider.
        _run?.Cancel();
        _run?.Dispose();
        _run = new CancellationTokenSource();
        var cancel = _run.Token;

        Problem = null;
        Code = string.Empty;
        Status = "Asking " + DriveName + " for a code...";
        try
        {
            var code = await _clouds.StartAsync(_provider, cancel);
            Code = code.UserCode;
            Where =
                "On a phone or another computer, open " + code.VerificationUri
                + " and type this code, then sign in with the shop's own account.";
            Status = "Waiting for the sign-in...";

            var interval = code.Interval;
            while (!cancel.IsCancellationRequested)
            {
                // Waits before each poll, the first one included, so the provider is never asked
                // before one full interval has passed.
                await _wait(interval, cancel);
                var (connected, slow) = await _clouds.PollAsync(_provider, code, cancel);
                if (connected is not null)
                {
                    Connected = connected;
                    Status = "Connected: " + connected.Account + ".";
                    // Connected is set before Accept, because OnAccepting lets the dialog close
                    // only when Connected is not null.
                    Accept();
                    return;
                }

                // A "slow" answer from the provider adds five seconds to every later wait, and the
                // wait never shrinks again. From a 5-second interval, two slow answers give 15
                // seconds.
                if (slow) interval += TimeSpan.FromSeconds(5);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Esc or Close: nothing is connected.
        }
        catch (Exception ex) when (ex is CloudSignInException or InvalidOperationException)
        {
            // The provider's own words are shown to the owner.
            Problem = ex.Message;
            Status = ex.Message + " Enter asks for a new code; Esc stops.";
            // Clearing the code turns HasCode false, so a code that was refused is no longer
            // shown.
            Code = string.Empty;
        }
    }

    /// <summary>
    /// HasCode is derived from Code, so every change to Code also raises a change for HasCode.
    /// </summary>
    partial void OnCodeChanged(string value) => OnPropertyChanged(nameof(HasCode));
}
