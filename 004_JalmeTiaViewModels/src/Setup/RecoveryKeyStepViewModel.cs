namespace JalmeTia.ViewModels.Setup;

using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Backup;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;

/// <summary>
/// Gives up the recovery key the first admin's restore must read: show it, say so
/// in words, hand it on to the printer, and stop. A printer that failed mid-setup
/// does not stop the setup; the screen says it did not print and the step waits
/// for a try again or a hand-written copy.
///
/// Printing is offered only when setup was handed a printer; otherwise the page
/// says, with nothing to press, that a sheet can be printed later.
/// </summary>
public sealed partial class RecoveryKeyStepViewModel : DialogViewModel
{
    public const string Heading = "Keep the shop's recovery key";

    public const string NoPrinterLine =
        "This computer has no printer to print it on yet, so write it down instead. "
        + "A sheet can be printed later in Settings > Backup (Alt+P), "
        + "once the office printer is set up.";

    private readonly SetupPrinter? _printer;
    private readonly string _storeName;
    private readonly string _admin;
    private readonly System.Func<System.DateTimeOffset> _now;

    public RecoveryKeyStepViewModel(string recoveryKey, string storeName, string admin, SetupPrinter? printer,
        System.Func<System.DateTimeOffset> now, DialogBranding branding)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(recoveryKey);
        System.ArgumentNullException.ThrowIfNull(now);
        RecoveryKey = recoveryKey;
        _storeName = storeName ?? string.Empty;
        // A blank admin name falls back to a generic phrase, so the sheet never prints an empty
        // name.
        _admin = string.IsNullOrWhiteSpace(admin) ? "the first admin" : admin.Trim();
        _printer = printer;
        _now = now;
        Branding = branding;
        // The command can run only with a printer; without one, Alt+P stays shown but cannot be
        // pressed.
        PrintCommand = new AsyncRelayCommand(PrintAsync, () => _printer is not null && !Busy);
    }

    public override string Title => "Your recovery key";

    public override DialogBranding Branding { get; }

    /// <summary>The shop's recovery key, shown to be printed or written down.</summary>
    public string RecoveryKey { get; }

    /// <summary>The line the shop reads, the same the Settings tab carries.</summary>
    public static string Advice => BackupSectionViewModel.RecoveryKeyAdvice;

    /// <summary>The question the Y key answers.</summary>
    public static string Question => "Have you written it down and put it somewhere safe?";

    /// <summary>
    /// The printer the key prints on, or the written-down line when there is
    /// nothing to print it with yet.
    /// </summary>
    public string PrintLine => _printer is null
        ? NoPrinterLine
        : $"Alt+P prints it on {_printer.Name}, {_printer.Which}.";

    /// <summary>The keys this screen answers to.</summary>
    public string KeysLine => _printer is null
        ? "Y once it is written down and put somewhere safe. Esc goes back."
        : "Alt+P prints it, or Y once it is written down and put somewhere safe. Esc goes back.";

    /// <summary>How the key was kept: printed or written down. Null until one of them answers.</summary>
    public RecoveryKeyKept? Kept { get; private set; }

    /// <summary>A print that did not happen, whole sentence in it, under the line to try again.</summary>
    [ObservableProperty] private string? _problem;

    /// <summary>
    /// True while the printer works: the buttons stand, a second print does not
    /// run under the first, and the buttons come back the moment a print fails too.
    /// </summary>
    [ObservableProperty] private bool _busy;

    public IAsyncRelayCommand PrintCommand { get; }

    /// <summary>
    /// Accepting is blocked mid-print, so the step cannot finish before the print outcome is known.
    /// </summary>
    protected override bool CanAccept() => !Busy;

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Alt+P", "Print it", PrintCommand, RailTone.Primary) { Help = _printer is null
            ? "Prints the recovery key sheet - not on this computer yet: it has no printer to print on. Write the key down and press Y instead."
            : "Prints the recovery key sheet for the office safe on the printer named on the screen; once it has printed, the setup goes on." },
        new("Y", "I have written it down and put it somewhere safe", new RelayCommand(WrittenDown, () => !Busy))
        {
            Help = "Says the recovery key on the screen is written down and put somewhere safe; the setup then goes on. Only this or a printed sheet goes on.",
        },
        new("Esc", "Back", new RelayCommand(Cancel, () => !Busy))
        {
            Help = "Asks first, then goes back. Nothing is made yet and this key is never used: the next try shows a new one. N on the question stays here.",
        },
    ];

    /// <summary>
    /// The command states depend on Busy, so the rail is rebuilt each time it flips.
    /// </summary>
    partial void OnBusyChanged(bool value) => RefreshActions();

    private void WrittenDown()
    {
        // Repeats the command's own guard, for a Y pressed while a print is starting.
        if (Busy)
        {
            return;
        }
        Kept = RecoveryKeyKept.WrittenDown;
        Accept();
    }

    private async System.Threading.Tasks.Task PrintAsync()
    {
        if (_printer is null || Busy)
        {
            return;
        }
        // Busy goes up before the await, so a second Alt+P finds it set and stops.
        Busy = true;
        // A failure message from an earlier try is cleared, so an old failure is not shown over a
        // new attempt.
        Problem = null;
        try
        {
            var outcome = await _printer.Print(RecoveryKeySheet.Document(_storeName, RecoveryKey, _now(), _admin))
                .ConfigureAwait(true);
            if (!outcome.Succeeded)
            {
                Problem = "The recovery key did not print: " + outcome.Message
                    + " Alt+P tries again; or write it down and press Y.";
                // A failed print returns without Kept set; the step stays open for another try or
                // a Y.
                return;
            }
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.IO.IOException)
        {
            // A printer that is not there, a document it could not start: the
            // screen carries a sentence instead of crashing the wizard.
            Problem = "The recovery key did not print: " + ex.Message
                + " Alt+P tries again; or write it down and press Y.";
            return;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the buttons always come back.
            Busy = false;
        }

        // Reached only after a successful print, once Busy is already down, so Accept is not
        // blocked by CanAccept.
        Kept = RecoveryKeyKept.Printed;
        Accept();
    }
}
