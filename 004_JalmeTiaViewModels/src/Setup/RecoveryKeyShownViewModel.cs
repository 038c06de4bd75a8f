using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// The recovery key, shown where choosing the secret leaves the step.
/// </summary>
public sealed partial class RecoveryKeyShownViewModel : DialogViewModel
{
    private readonly Func<Task<string>>? _print;

    public const string PrinterLine = "Alt+P prints it on the report printer, for the office safe; printed, it counts as kept.";
    public const string NoPrinterLine = "There is no report printer to print it on: write it down instead.";

    public override string Title => "Recovery key";

    /// <summary>
    /// The recovery key as it is shown.
    /// </summary>
    public string RecoveryKey { get; }

    public string Message =>
        RecoveryKey + Environment.NewLine + Environment.NewLine
        + BackupSectionViewModel.RecoveryKeyAdvice + Environment.NewLine + Environment.NewLine
        + "Have you written it down and put it somewhere safe?";

    public string PrintLine => _print is null ? NoPrinterLine : PrinterLine;

    public string KeysLine => _print is null
        ? "Y once it is written down and put somewhere safe, N or Esc for not yet."
        : "Alt+P prints it, Y once it is written down and put somewhere safe, N or Esc for not yet.";

    /// <summary>
    /// Set from which way the dialog was left: <see cref="RecoveryKeyKept.WrittenDown"/> for Y,
    /// <see cref="RecoveryKeyKept.Printed"/> for a print that succeeded. Nothing for N or Esc.
    /// </summary>
    public RecoveryKeyKept? Kept { get; private set; }

    public RecoveryKeyShownViewModel(string recoveryKey, Func<Task<string>>? print)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recoveryKey);

        RecoveryKey = recoveryKey;
        _print = print;
        // The command can run only while nothing else is running, so a second Alt+P cannot start a
        // print while one is in progress.
        PrintCommand = new AsyncRelayCommand(PrintAsync, () => _print is not null && !Busy);
    }

    [ObservableProperty] private string? _problem;
    [ObservableProperty] private bool _busy;

    public IAsyncRelayCommand PrintCommand { get; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        // Help strings here are what the reader sees until Alt+H replaces them with its own for the command in
        // front of it: they say what each option DOES, or why the one that does nothing does nothing.
        new RailAction("Y", "I have written it down and put it somewhere safe",
                       new RelayCommand(WrittenDown, () => !Busy), RailTone.Primary, true)
        {
            Help = "Says the recovery key on the screen is written down and put somewhere safe: it counts as kept for the key in use.",
        },
        new RailAction("Alt+P", "Print it", PrintCommand, RailTone.Normal, true)
        {
            Help = _print is null
                ? "Prints the recovery key sheet - not here: there is no report printer to print on. Write it down and press Y instead."
                : "Prints the recovery key sheet on the report printer, for the office safe; once it has printed it counts as kept and this closes.",
        },
        new RailAction("N", "Not yet",   new RelayCommand(Cancel, () => !Busy))
        {
            Help = "Closes this without saying it is kept: the reminder stays.",
        },
        new RailAction("Esc", "Not yet", new RelayCommand(Cancel, () => !Busy), RailTone.Normal, false)
        {
            Help = "The same as N.",
        },
    ];

    private void WrittenDown()
    {
        if (Busy) return;
        Kept = RecoveryKeyKept.WrittenDown;
        Accept();
    }

    private async Task PrintAsync()
    {
        // This repeats the command's guard because the method can be reached without going through
        // CanExecute.
        if (_print is null || Busy) return;

        Busy = true;
        Problem = null;
        try
        {
            // The printer's own words when it cannot print: it is a different kind of thing from a read that
            // failed, so it is not dressed up as one here.
            var refusal = await _print();
            // A null answer means the sheet printed; any text is the reason it did not, and the
            // dialog stays open so the user can retry or press Y.
            if (refusal is not null)
            {
                Problem = refusal;
                return;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            Problem = $"The recovery key did not print: {exception.Message} Alt+P tries again; or write it down and press Y.";
            return;
        }
        finally
        {
            // Busy is cleared on every path, including a refusal, so Y, N and Esc come back after
            // a failed print.
            Busy = false;
        }

        // The sheet has printed, so this leaves without asking more.
        Kept = RecoveryKeyKept.Printed;
        Accept();
    }

    /// <summary>
    /// The rail's buttons read Busy in their can-run checks, so they are rebuilt whenever it
    /// changes.
    /// </summary>
    partial void OnBusyChanged(bool value) => RefreshActions();
}
