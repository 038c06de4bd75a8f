using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Reports;

/// <summary>A report shown in a dialog: the document is laid out on the same pages as the
/// printed copy, so what is on show is what would print. The page keys move through those
/// pages, F9 sends another copy to the report printer, Alt+E emails the report and Esc
/// closes it.</summary>
public abstract partial class PrintedReportViewModel : DialogViewModel
{
    protected PrintedReportViewModel(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Services = services;
        // Printing and emailing share one busy flag, so neither can start while the other runs.
        PrintCommand = new AsyncRelayCommand(PrintAsync, () => !IsPrinting);
        // Email also needs a mail service and a register that is not read-only; this is evaluated
        // again each time the rail refreshes.
        EmailCommand = new AsyncRelayCommand(EmailAsync,
            () => !IsPrinting && Services.Mail is not null && !Removed);
    }

    /// <summary>The report's own rail choices; they are sorted together with F9.</summary>
    protected abstract IEnumerable<RailAction> ChoiceActions();

    /// <summary>Pages through the preview.</summary>
    public PageNavigator Preview { get; } = new PageNavigator();

    /// <summary>The services this drawer borrows: the printer, the register and the till.</summary>
    protected RegisterServices Services { get; }

    /// <summary>The report, laid down.</summary>
    [ObservableProperty]
    public partial ReportDocument? Document { get; private set; }

    /// <summary>The report as it would print, one entry a page.</summary>
    [ObservableProperty]
    public partial ReportPages? Pages { get; private set; }

    /// <summary>The figures shown with the report.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<ReportFigure> Figures { get; private set; } = [];

    /// <summary>The report's summary, read back to the user.</summary>
    [ObservableProperty]
    public partial string Summary { get; private set; } = string.Empty;

    /// <summary>The heading over this register's own part of the report; empty when there is
    /// nothing to add.</summary>
    [ObservableProperty]
    public partial string DrawerHeading { get; private set; } = string.Empty;

    /// <summary>This register's own figures; empty when there is nothing to add.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<ReportFigure> DrawerFigures { get; private set; } = [];

    /// <summary>What the report covers when it reads the shop's shared books; none when it
    /// does not.</summary>
    [ObservableProperty]
    public partial CoverageNote Includes { get; private set; } = CoverageNote.None;

    /// <summary>True when the report covers the shop's shared books, so the coverage lines go
    /// on the document; a report that stands for this register alone overrides it with
    /// false.</summary>
    protected virtual bool ShopWide => true;

    /// <summary>The document with the shop's coverage lines on it; unchanged when the report
    /// is not shop-wide.</summary>
    protected ReportDocument Covered(ReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The coverage is fetched at call time, so two calls may add different lines if the shop's
        // books changed between them.
        return ShopWide ? document.WithCoverage(Services.Coverage().Lines()) : document;
    }

    /// <summary>What the last print or email said, for the report panel's status line.</summary>
    [ObservableProperty]
    public partial string PrintStatus { get; protected set; } = string.Empty;

    /// <summary>The notice shown when the register is read-only, ending with what still
    /// works for this report.</summary>
    public string ReadOnlyText => ReadOnlyRegister.Note(Services, ReadOnlyThen);

    /// <summary>What the read-only notice ends with about this report.</summary>
    protected virtual string ReadOnlyThen => "This report prints as before; nothing is taken, posted or changed from here.";

    /// <summary>True when the register is read-only; the report can then not be emailed.</summary>
    protected bool Removed => Services.Standing.IsReadOnly;

    /// <summary>True when the last print or email did not go through.</summary>
    [ObservableProperty]
    public partial bool PrintFailed { get; private set; }

    /// <summary>True while the report is printing or being emailed, so the rail grays the gestures.</summary>
    [ObservableProperty]
    public partial bool IsPrinting { get; protected set; }

    /// <summary>F9: another copy to the report printer.</summary>
    public IAsyncRelayCommand PrintCommand { get; }

    /// <summary>Alt+E: emails the report; grayed when no mail is set up or the register is
    /// read-only.</summary>
    public IAsyncRelayCommand EmailCommand { get; }

    /// <summary>How the report names itself when it is emailed: its key and its title.</summary>
    protected virtual ReportMailing Mailing => new(ReportEmail.ReportKey(GetType()), Title);

    /// <summary>Who approves the email when approval is needed; null normally.</summary>
    protected virtual Func<string, Task<AuthorizationResult>>? EmailApproval => null;

    /// <summary>What goes into the email when it is not the report on show; null sends the
    /// document on show.</summary>
    protected virtual ReportDocument? EmailDocument => null;

    /// <summary>The document with the sample stamp on it when the register runs in sample mode.</summary>
    protected ReportDocument Marked(ReportDocument document) => Services.SampleMode ? JalmeTia.Core.DemoMark.Stamp(document) : document;

    /// <summary>The subject of the email; null lets the mail service word it.</summary>
    protected virtual string? EmailSubject => null;

    /// <summary>Once the mail is on its way: shows what the mail service said.</summary>
    protected virtual void Emailed(ReportEmail.Outcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        PrintStatus = outcome.Said;
        PrintFailed = outcome.Failed;
    }

    /// <summary>The report printer's own status line, so the operator is not guessing why a
    /// reprint does nothing.</summary>
    public string PrinterText => $"Report printer {Services.Devices.ReportPrinter.Status.Message}";

    /// <summary>The rail: the report's choices and F9 in function-key order, Alt+E right after
    /// F9, then the page keys and Esc.</summary>
    protected sealed override IReadOnlyList<RailAction> BuildActions()
    {
        RailAction print = new("F9", "Print", PrintCommand, RailTone.Primary)
        {
            Help = "Prints the report on the report printer chosen in Settings."
        };
        // F9 is added to the report's own choices and sorted with them by key number, so F2 comes
        // before F9 and F10 after it; gestures that are not function keys sort last, after every
        // F-key.
        List<RailAction> choices = [.. ChoiceActions().Append(print).OrderBy(a => FunctionKeyNumber(a.Gesture))];
        // Alt+E sits right after the print gesture, wherever that sorted.
        choices.Insert(choices.IndexOf(print) + 1, new RailAction("Alt+E", "Email", EmailCommand, RailTone.Normal)
        {
            Help = "Emails the report on show as a PDF laid out like the printed page - to the address(es) you " +
                "type or pick, starting with the last ones it went to - from your own mail account or the " +
                "shop's (Settings > Email). The main register sends it."
        });
        choices.AddRange(
        [
            new RailAction("PageUp", "Previous page", Preview.PreviousCommand, RailTone.Normal, true, "PgUp") { Help = "Shows the previous page of the preview." },
            new RailAction("PageDown", "Next page", Preview.NextCommand, RailTone.Normal, true, "PgDn") { Help = "Shows the next page of the preview." },
            new RailAction("Esc", "Close", new RelayCommand(Cancel)) { Help = "Closes the report." }
        ]);
        return choices;
    }

    /// <summary>
    /// The rail is rebuilt whenever printing starts or stops, so the grayed state of F9 and Alt+E
    /// follows IsPrinting.
    /// </summary>
    partial void OnIsPrintingChanged(bool value) => RefreshActions();

    /// <summary>The number of a function-key gesture, so the function keys read left to
    /// right; any other gesture sorts last.</summary>
    private static int FunctionKeyNumber(string gesture) =>
        gesture.Length > 1 && gesture[0] == 'F'
            && int.TryParse(gesture.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int key)
            ? key : int.MaxValue;

    /// <summary>Shows a built report: the coverage lines go on when the report is shop-wide,
    /// the sample stamp in sample mode, and the result is paged as the printer gets it, so
    /// what is on show is what F9 prints. <see cref="DrawerHeading"/> and the drawer figures
    /// are this register's own part.</summary>
    protected void Show(ReportDocument document, IReadOnlyList<ReportFigure> figures, string summary,
        string drawerHeading = "", IReadOnlyList<ReportFigure>? drawer = null)
    {
        // The drawer part is set before the null check on the document, so a null document still
        // replaces the drawer heading and figures before it throws.
        DrawerHeading = drawerHeading;
        DrawerFigures = drawer ?? [];
        ArgumentNullException.ThrowIfNull(document);
        // Shop-wide reports carry the coverage lines; the whole document is then paged for the
        // panel and for F9.
        ShopCoverage? coverage = ShopWide ? Services.Coverage() : null;
        Includes = coverage is null ? CoverageNote.None : CoverageNote.From(coverage);
        Document = coverage is null ? document : document.WithCoverage(coverage.Lines());
        // Sample mode stamps the document after the coverage lines go on, and before paging, so
        // the preview pages and the copy F9 prints both carry the stamp; stamping after Paginate
        // would leave the pages unmarked.
        Document = Services.SampleMode ? JalmeTia.Core.DemoMark.Stamp(Document) : Document;
        Pages = ReportPageLayout.Paginate(Document);
        Preview.Show(Pages);
        Figures = figures;
        Summary = summary;
        // Showing a new report clears the last print or email outcome, so a status from the
        // previous report never sits over this one.
        PrintStatus = string.Empty;
        PrintFailed = false;
        // PrinterText is computed, not stored, so it raises its own change here to pick up the
        // printer's status as of this showing.
        OnPropertyChanged(nameof(PrinterText));
    }

    private async Task EmailAsync()
    {
        // Uses the same busy flag as printing, so while the email goes out, F9 is grayed as well.
        IsPrinting = true;
        try
        {
            // The document on show already carries its stamp; a separate email document gets it here.
            ReportEmail.Outcome outcome = await ReportEmail.SendAsync(Services,
                EmailDocument is { } own ? Marked(own) : Document!, Mailing,
                EmailApproval, EmailSubject);
            // An outcome with nothing said leaves the status line and failure flag as they were,
            // so a send that reports nothing does not clear the last print's message.
            if (outcome.Said.Length > 0) { Emailed(outcome); }
        }
        finally { IsPrinting = false; }
    }

    private async Task PrintAsync()
    {
        // IsPrinting is reset in the finally block, so a printer call that throws still re-enables
        // F9 and Alt+E; the exception itself is not caught here.
        IsPrinting = true;
        try
        {
            IReportPrinter printer = Services.Devices.ReportPrinter;
            // Prints the same Document the preview paged, not a rebuilt one, which is what keeps
            // the printed copy matching the screen.
            DeviceResult result = await printer.PrintAsync(Document!);
            // The failure flag is set before the message so both reflect this attempt; a success
            // clears a failure left by an earlier print or email.
            PrintFailed = !result.Succeeded;
            PrintStatus = result.Succeeded
                ? $"Printed on {printer.DisplayName}. F9 prints another copy."
                : $"The report did not print: {result.Message} F9 tries again.";
        }
        finally { IsPrinting = false; }
    }
}

/// <summary>The register's name for the list screens' filter and the day list: the name on
/// this device when it is the one you are working at, else the name in the register file,
/// else none (a register with only a default name, or without a record).</summary>
internal static class RegisterNow
{
    public static string? NameOf(RegisterServices services, int register)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The register being worked at takes its name from this device's settings, even when that
        // name is empty or a default one.
        if (register == services.Settings.Station.RegisterNumber) { return services.Settings.Station.StationName; }
        string? name = services.Registers.Current().Find(register)?.Name;
        // Default names count as no name, so callers fall back to the register number; the name is
        // trimmed only on this path.
        return name is not null && !RegisterRecord.IsDefaultName(name) ? name.Trim() : null;
    }

    /// <summary>Maps a register number to the drawer it counted as on the given day, for
    /// registers that have been replaced since.</summary>
    public static Func<int, int> DrawerOf(RegisterServices services, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The replaced-drawer mapping is taken from the register file as it is now, filtered to
        // the given day.
        return ReplacedDrawers.Of(ReplacedDrawers.On(services.Registers.Current(), day));
    }
}
