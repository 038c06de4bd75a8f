using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// Prints the vendor check run (F9) and everything that happens to it afterwards: reprinting the run
/// after a jam (F6), printing one check (F7), voiding a check number (F8), printing the alignment
/// page (F5) and opening the check register (F10).
/// <para>
/// The preview below the list shows the highlighted check as it prints on the check stock, or the
/// alignment page when there is no check to show.
/// </para>
/// </summary>
public sealed partial class CheckRunViewModel : DialogViewModel
{
    private readonly RegisterServices _services;
    private BillingMonth _month;

    public const string NoPrinterWords = "No check printer is set up on this register, so nothing here can print.";

    public const string NoPrinterToReprint =
        "No check printer is set up on this register, so nothing here can print. Nothing was recorded. " +
        "Set one up in Settings (F12) > Devices, then print them again.";

    /// <summary>Opens the check run. <paramref name="month"/> opens a month other than the one just ended.</summary>
    public CheckRunViewModel(RegisterServices services, BillingMonth? month = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        // The month just ended is taken from the business date on the register clock. F3 never
        // goes past it.
        LastMonth = BillingMonth.Of(BusinessDate.Today(services.Clock)).Previous;
        _month = month ?? LastMonth;
        Refresh(true);
    }

    public override string Title => "Vendor checks";

    /// <summary>The month just ended, the month checks get printed for.</summary>
    public BillingMonth LastMonth { get; }
    public BillingMonth Month
    {
        get => _month;
        set
        {
            // Only a real change clears the message and reloads with a fresh first number. Setting
            // the same month does nothing.
            if (SetProperty(ref _month, value))
            {
                ActionMessage = string.Empty;
                Refresh(true);
            }
        }
    }

    /// <summary>The vendors on the selected month's check run, in vendor order.</summary>
    [ObservableProperty] public partial IReadOnlyList<CheckRowViewModel> Rows { get; private set; } = Array.Empty<CheckRowViewModel>();

    [ObservableProperty] public partial CheckRowViewModel? SelectedRow { get; set; }

    /// <summary>The number of the first check when the run is printed (F4): the number on the first sheet of
    /// check stock loaded in the printer.</summary>
    [ObservableProperty] public partial string FirstNumber { get; private set; } = string.Empty;

    /// <summary>The check image shown below the list.</summary>
    [ObservableProperty] public partial CheckPage? PreviewPage { get; private set; }

    [ObservableProperty] public partial string PreviewLabel { get; private set; } = string.Empty;

    [ObservableProperty] public partial string Summary { get; private set; } = string.Empty;
    [ObservableProperty] public partial string ActionMessage { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool ActionFailed { get; private set; }
    [ObservableProperty] public partial string Warnings { get; private set; } = string.Empty;
    [ObservableProperty] public partial CoverageNote Includes { get; private set; } = CoverageNote.None;
    [ObservableProperty] public partial bool IsBusy { get; private set; }

    /// <summary>What will not happen while this register is read-only in the directory: a check is recorded and
    /// printed, and a reprint or a void re-stamps a published month - the change does not travel, so this
    /// register's numbers would fork from the others'. Printing an alignment page changes nothing, so it may.</summary>
    public string ReadOnlyText => ReadOnlyRegister.Note(_services, "No check is printed, reprinted or voided here: each is recorded first. The check register still prints.");

    /// <summary>
    /// The register is read-only in the directory. Recording actions (F6 to F9) are disabled; the
    /// alignment page and the check register stay available.
    /// </summary>
    private bool Removed => _services.Standing.IsReadOnly;

    /// <summary>The check printer, its state and its stock.</summary>
    public string PrinterText
    {
        get
        {
            ICheckPrinter printer = _services.Devices.CheckPrinter;
            return NoCheckPrinter
                ? "Check printer: none is set up on this register (Settings (F12) > Devices). " + printer.Stock.Describe() + "."
                : "Check printer: " + printer.DisplayName + ", " + printer.Status.Message + ". " + printer.Stock.Describe() + ".";
        }
    }
    public CheckStock Stock => _services.Devices.CheckPrinter.Stock;

    private DealerAccountBook Book => _services.DealerBook;

    /// <summary>This company's checkbooks, in Settings order - each with its own numbers and register.</summary>
    public IReadOnlyList<CheckBook> CheckBooks => _services.Settings.Store.DealerAccounts.Books;

    /// <summary>The checkbook on the screen. Switching it reloads that book's numbers and history;
    /// what can print here is the printer's stock and label, which the company's books share.</summary>
    public CheckBook CheckBook => CheckBooks[Math.Min(_bookIndex, CheckBooks.Count - 1)];

    private Guid CheckBookId => CheckBook.Id;

    /// <summary>Which checkbook Alt-B offers next. Starts on the first; the order never changes.</summary>
    private int _bookIndex;

    /// <summary>The check run as the register records it: a settled vendor with an amount outstanding
    /// either has an issue row already - <see cref="CheckState.Issued"/>, voided or not, so its number
    /// may never be used again - or does not, and is printed on the next free number.</summary>
    private IReadOnlyList<CheckDue> Due => new List<CheckDue>(Rows.Select(r => r.Due));

    /// <summary>
    /// Each command's can-run check reads IsBusy, Removed, Due and SelectedRow. RefreshActions is
    /// called when these change, so the rail stays current.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() => new List<RailAction>
    {
        new("F2", "Previous month", new RelayCommand(() => Month = Month.Previous, () => !IsBusy))
            { Help = "The month before - its checks, to reprint one." },
        new("F3", "Next month", new RelayCommand(() => Month = Month.Next, () => !IsBusy && Month < LastMonth))
            { Help = "The month after, up to the month just ended." },
        new("F4", "First number", new AsyncRelayCommand(FirstNumberAsync, () => !IsBusy && Due.Any(d => !d.Printed)))
            { Help = "The number on the first sheet of check stock loaded in the printer; the checks not printed yet follow it in vendor order." },
        new("F5", "Alignment page", new AsyncRelayCommand(AlignmentAsync, () => !IsBusy))
            { Help = "Prints the alignment test on plain paper, to hold against a blank check. Adjust it in Settings (F12), Devices, Check printer." },
        new("F6", "Reprint", new AsyncRelayCommand(ReprintAsync, () => !IsBusy && !Removed && Due.Any(d => d.Printed)))
            { Help = "A jam or a spoiled run: prints the month's checks again from a number on - with the same numbers, "
                     + "or voiding them and using new ones. Needs the admin PIN." },
        new("F7", "Print one", new AsyncRelayCommand(PrintOneAsync, () => !IsBusy && !Removed && SelectedRow is not null))
            { Help = "Prints the highlighted vendor's check alone - on the next number, or again if it is printed. Needs the admin PIN." },
        new("F8", "Void a number", new AsyncRelayCommand(VoidAsync, () => !IsBusy && !Removed), RailTone.Danger)
            { Help = "Records a check number as void - a spoiled sheet, a check torn up. It is never used again. Needs the admin PIN." },
        new("F9", "Print checks", new AsyncRelayCommand(PrintAllAsync, () => !IsBusy && !Removed && Due.Any(d => !d.Printed)), RailTone.Primary)
            { Help = "Prints every check not printed yet on the check printer, numbered from the first check number, "
                     + "after you confirm the list. Needs the admin PIN." },
        new("F10", "Check register", new AsyncRelayCommand(RegisterAsync, () => !IsBusy))
            { Help = "Every check number used, with voids, reprints and gaps - the report to print." },
        new("Alt+B", "Checkbook", new RelayCommand(NextCheckBook, () => !IsBusy && CheckBooks.Count > 1), RailTone.Normal, CheckBooks.Count > 1)
            { Help = "Switches to the next checkbook, when the company has more than one: its own numbers, for the stock loaded." },
        new("Up", "Previous check", new RelayCommand(() => Move(-1)), RailTone.Normal, false)
            { Help = "Highlights the check above." },
        new("Down", "Next check", new RelayCommand(() => Move(1)), RailTone.Normal, false)
            { Help = "Highlights the check below." },
        new("Esc", "Close", new RelayCommand(Cancel)) { Help = "Closes the check run." },
    };

    /// <summary>Alt-B cycles the checkbook. Which books exist is settled in Settings (F12); this screen
    /// only switches between them.</summary>
    private void NextCheckBook()
    {
        // Wraps round, so after the last book Alt-B returns to the first. The command only runs
        // with more than one book, so the count is never zero here.
        _bookIndex = (_bookIndex + 1) % CheckBooks.Count;
        ActionMessage = string.Empty;
        Refresh(true);
    }

    /// <summary>
    /// Re-reads the register and the selected month. <paramref name="resetFirst"/> suggests a first
    /// number - the first one the run still needs, or the next free number - and is true when the
    /// screen opens or the month changes.
    /// </summary>
    public void Refresh(bool resetFirst = false)
    {
        CheckRegister register = Book.CheckRegister(CheckBookId);
        MonthEndSettlement settlement = Book.PostedSettlement(Month);
        IReadOnlyList<CheckDue> due = CheckRuns.Due(settlement, register);
        if (resetFirst) FirstNumber = SuggestedFirst(due, register);
        // NumberStyles.None accepts digits only, so a sign, spaces or separators leave the run
        // without a first number. The rows then show no planned number until one is set.
        long? firstNumber = long.TryParse(FirstNumber, NumberStyles.None, CultureInfo.InvariantCulture, out long chosen)
            ? chosen : null;
        long? number = firstNumber;
        var rows = new List<CheckRowViewModel>();
        foreach (CheckDue d in due)
        {
            // Printed checks keep their recorded number and take no planned one. Only unprinted
            // checks use up numbers from the first.
            rows.Add(new CheckRowViewModel(d, d.Printed ? null : number) { ShownBook = CheckBookId });
            // The next number is planned only after an unprinted check. With 1201 as the first and
            // the rows printed, unprinted, printed, unprinted, the two unprinted checks get 1201
            // and 1202.
            if (!d.Printed && number is not null) number = number + 1;
        }
        // The highlight is kept by the settlement it pays for, not by the row object, because
        // every refresh builds new rows. When that vendor is gone, the first row is highlighted,
        // or none on an empty list.
        string? selected = SelectedRow?.Due.PaysFor;
        Rows = rows;
        SelectedRow = rows.FirstOrDefault(r => r.Due.PaysFor == selected) ?? rows.FirstOrDefault();

        List<CheckDue> printed = due.Where(d => d.Printed).ToList();
        int toPrint = due.Count - printed.Count;
        string book = CheckBooks.Count > 1 ? "Checkbook: " + CheckBook.Name + " (Alt-B switches). " : string.Empty;
        // The order of the checks matters: an unposted month has no dealers, and a posted month
        // where everyone's check is 0 yields no dues.
        string detail = settlement.Dealers.Count == 0
            ? Month.Name + " is not settled yet: post it first (F11, S). Checks are printed from a posted settlement."
            : due.Count == 0
                ? Month.Name + ": no vendor has a check (every check is 0)."
                : string.Create(CultureInfo.InvariantCulture,
                    $"{Month.Name}: {due.Count} check{(due.Count == 1 ? string.Empty : "s")}, " +
                    $"{Money.Format(due.Sum(d => d.Amount))} together - {printed.Count} printed, " + $"{toPrint} to print. Vendors whose check is 0 get none.");
        Summary = book + detail;

        ShopCoverage coverage = _services.Coverage();
        Includes = CoverageNote.From(coverage);

        // Register collisions are always listed. The check's layout problems are added only for
        // the highlighted row.
        var problems = register.Collisions().Select(c => "Check register: " + c.Message).ToList();
        CheckRowViewModel? selectedRow = SelectedRow;
        if (selectedRow is not null)
        {
            CheckPage? page = Page(selectedRow);
            if (page is { Problems.Count: > 0 }) problems.AddRange(page.Problems.Select(p => "On the check: " + p));
        }
        Warnings = string.Join(Environment.NewLine, problems);
        ShowSelected();
        // The printer and stock are read straight from the devices and have no change notification
        // of their own, so they are raised here.
        OnPropertyChanged(nameof(PrinterText));
        OnPropertyChanged(nameof(Stock));
        RefreshActions();
    }

    private void ShowSelected()
    {
        if (SelectedRow is { } row && Page(row) is { } page)
        {
            PreviewPage = page;
            PreviewLabel = row.Due.Printed
                ? "Check " + row.NumberText + " as it printed"
                : "Check " + row.NumberText.Trim('(', ')') + " as it will print";
        }
        else
        {
            // The fallback preview uses today's date and the store name, matching what F5 prints.
            PreviewPage = CheckLayout.AlignmentPage(Stock, _services.Settings.Store.StoreName, Today);
            PreviewLabel = "Alignment page (no check to show)";
        }
    }

    /// <summary>The check on the current sheet of stock for a vendor - the due's number, or the
    /// run's planned one for a check not printed yet. The date is the printed check's issue date, or today.</summary>
    private CheckPage? Page(CheckRowViewModel row)
    {
        // A printed check uses its recorded number, and an unprinted one uses the run's planned
        // number. With neither there is no page to show, so the preview falls back to the
        // alignment page.
        long? number = row.Due.Number ?? row.Planned;
        if (number is null) return null;
        CheckRegister register = Book.CheckRegister(CheckBookId);
        // A printed check shows the date it was issued under, as recorded in the register. A
        // planned check, or one whose issue is not found, shows today.
        DateOnly issued = (row.Due.Number is { } printedNumber ? register.IssueOf(printedNumber)?.CheckDate : null) ?? Today;
        Dealer? dealer = _services.Dealers.Find(row.DealerCode);
        PrintedCheck instruction = CheckRuns.Check(row.Due.Row, number.Value, issued, _services.Settings.Store.StoreName)
            with { Address = dealer?.MailingLines ?? Array.Empty<string>() };
        return CheckLayout.Page(instruction, Stock);
    }

    private DateOnly Today => BusinessDate.Today(_services.Clock);

    /// <summary>The number to propose for a run: the first number the run still needs when the register
    /// has not used it, else the next free number.</summary>
    private static string SuggestedFirst(IReadOnlyList<CheckDue> due, CheckRegister register)
    {
        // The first unprinted due that already has a check number wins. This only holds while the
        // register has not used that number; otherwise the register's next free number is offered,
        // or nothing when it has none.
        string? needed = due.Where(d => !d.Printed).Select(d => d.Row.CheckNumber).FirstOrDefault(n => n is not null);
        if (needed is not null && long.TryParse(needed, NumberStyles.None, CultureInfo.InvariantCulture, out long n) && !register.IsUsed(n))
            return needed;
        return register.Next?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private void Move(int by)
    {
        if (Rows.Count == 0) return;
        int index = SelectedRow is null ? -1 : Rows.ToList().IndexOf(SelectedRow);
        SelectedRow = Rows[Math.Clamp(index + by, 0, Rows.Count - 1)];
    }

    private async Task FirstNumberAsync()
    {
        var prompt = NumberPrompt("First check number (F4)", "The number printed on the first sheet of check stock loaded in the printer.", FirstNumber);
        if (!await _services.Dialogs.ShowAsync(prompt)) return;
        FirstNumber = prompt.Text.Trim();
        ActionMessage = string.Empty;
        Refresh();
    }

    /// <summary>
    /// Prints the pending checks and records them, after the list is confirmed. Asks for the first
    /// number when none is set.
    /// </summary>
    private async Task PrintAllAsync()
    {
        // Asks for a number only when the current one is missing, unparsable or zero, then
        // re-reads it. If the clerk cancels or the prompt leaves it unusable, nothing is printed.
        if (!long.TryParse(FirstNumber, NumberStyles.None, CultureInfo.InvariantCulture, out long first) || first <= 0)
        {
            await FirstNumberAsync();
            if (!long.TryParse(FirstNumber, NumberStyles.None, CultureInfo.InvariantCulture, out first) || first <= 0) return;
        }
        List<CheckRowViewModel> pending = Rows.Where(r => !r.Due.Printed).ToList();
        // The pending checks take consecutive numbers from the first. For example, five pending
        // checks from 1201 run 1201 to 1205, the same numbers Refresh planned on the rows.
        long last = first + pending.Count - 1;

        (bool Proceed, string? Warning)? guard = await GuardAsync("The " + Month.Name + " checks are not printed");
        if (guard is not { Proceed: true }) return;
        string? warned = guard.Value.Warning;

        // the page the clerk checks
        string list = string.Join(Environment.NewLine, pending.Select(r =>
            $"  {r.NumberText.Trim('(', ')'),-8} {r.DealerCode,-7} {r.Payee,-30} {r.AmountText,10}"));
        string confirm = string.Create(CultureInfo.InvariantCulture,
            $"{pending.Count} check{(pending.Count == 1 ? string.Empty : "s")}, {first} to {last}, " +
            $"{Money.Format(pending.Sum(r => r.Due.Amount))} together");

        // With no printer, the checks may still be recorded after an explicit confirmation. The
        // outcome message then says they are not printed.
        if (NoCheckPrinter)
        {
            if (!await RecordWithoutPrinterAsync("Print checks (F9)", "the " + confirm, list))
                return;
            await RunAsync("Print " + Month.Name + " vendor checks " + first + " to " + last,
                           by => Book.PrintChecks(Month, first, by, CheckBookId), "printed", overridden: warned,
                           printerMissing: true);
            return;
        }

        ConfirmViewModel count = new(
            "Print checks (F9)",
            string.Create(CultureInfo.InvariantCulture,
                $"Load the check stock with check {first} on top in {_services.Devices.CheckPrinter.DisplayName}, " +
                $"then print {confirm}:{Environment.NewLine}{list}"),
            "Print", false, "No");
        if (!await _services.Dialogs.ShowAsync(count)) return;
        await RunAsync("Print " + Month.Name + " vendor checks " + first + " to " + last,
                       by => Book.PrintChecks(Month, first, by, CheckBookId), "printed", overridden: warned);
    }

    /// <summary>Whether no check printer is set up on this register.</summary>
    private bool NoCheckPrinter => _services.Devices.CheckPrinter.Status.State == DeviceState.NotConfigured;

    /// <summary>
    /// Asks whether to record checks as issued although no check printer is set up; once one is,
    /// F6 prints each one on its recorded number. Declining records nothing.
    /// </summary>
    private async Task<bool> RecordWithoutPrinterAsync(string title, string what, string list)
    {
        ConfirmViewModel dialog = new(
            title,
            $"{NoPrinterWords} Record {what} as issued now, without printing - once a check printer is " +
            $"set up, F6 prints them on the same numbers - or stop here and set one up first in Settings " +
            $"(F12) > Devices?{Environment.NewLine}{list}",
            "Record without printing", false, "Stop");
        // Declining reports a failure and records nothing; RunAsync is never reached.
        if (await _services.Dialogs.ShowAsync(dialog)) return true;
        ActionMessage = "No check printer is set up on this register, so nothing here can print. Nothing was recorded. Set one up in Settings (F12) > Devices, then print the checks.";
        ActionFailed = true;
        return false;
    }

    /// <summary>
    /// Jam recovery (F6): prints the month's checks again from a chosen number - the same numbers, or
    /// voiding them and using new ones. Needs the admin PIN and a reason, kept in the check register.
    /// </summary>
    private async Task ReprintAsync()
    {
        if (NoCheckPrinter)
        {
            ActionMessage = NoPrinterToReprint;
            ActionFailed = true;
            return;
        }
        List<CheckDue> printed = Due.Where(d => d.Printed).OrderBy(d => d.Number).ToList();
        var start = NumberPrompt("Reprint from (F6)", "Reprint this month's checks from this number on (the first spoiled one).",
                                 (SelectedRow?.Due.Number ?? printed[0].Number!.Value).ToString(CultureInfo.InvariantCulture));
        if (!await _services.Dialogs.ShowAsync(start)) return;
        // The prompt's validator has already accepted the text as digits within range, so Parse
        // does not throw here.
        long first = long.Parse(start.Text.Trim(), CultureInfo.InvariantCulture);
        // Counts the printed checks numbered from the start on, for the dialog text only. The book
        // decides what is actually reprinted.
        int count = printed.Count(d => d.Number >= first);

        (ReprintNumbers mode, long? firstNew, string why)? choice =
            await ChooseNumbersAsync($"Reprint {count} check{(count == 1 ? string.Empty : "s")} from {first}");
        if (choice is null) return;

        await RunAsync("Reprint " + Month.Name + " vendor checks from " + first,
                       by => Book.ReprintChecks(Month, first, choice.Value.mode, choice.Value.firstNew, choice.Value.why, by, CheckBookId), "reprinted");
    }

    /// <summary>Prints the one check for the highlighted vendor (F7): on a number asked for, or again if it is printed.</summary>
    private async Task PrintOneAsync()
    {
        CheckRowViewModel? row = SelectedRow;
        if (row is null) return;
        bool newNumber = !row.Due.Printed;
        // A check already printed is reprinted here, and a reprint needs a printer because its
        // number is already recorded. A new check may instead be recorded without one, further
        // down.
        if (!newNumber && NoCheckPrinter)
        {
            ActionMessage = NoPrinterToReprint;
            ActionFailed = true;
            return;
        }

        if (!newNumber)
        {
            (ReprintNumbers mode, long? firstNew, string why)? choice = await ChooseNumbersAsync($"Print {row.DealerCode}'s check {row.NumberText} again");
            if (choice is null) return;
            await RunAsync("Print " + row.DealerCode + "'s " + Month.Name + " check again", by => Book.PrintOneCheck(Month, row.Due.PaysFor, choice.Value.firstNew, choice.Value.mode, choice.Value.why, by, CheckBookId), "printed");
            return;
        }

        (bool Proceed, string? Warning)? guard = await GuardAsync(row.DealerCode + "'s " + Month.Name + " check is not printed");
        if (guard is not { Proceed: true }) return;

        // Offers the row's planned number, or else the register's next free number. When neither
        // exists the prompt starts empty.
        long? chosen = row.Planned ?? Book.CheckRegister(CheckBookId).Next;
        PromptViewModel prompt = NumberPrompt(
            "Print this check (F7)",
            $"The number on the sheet of check stock loaded for {row.DealerCode}'s check of {row.AmountText}.",
            chosen?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        if (!await _services.Dialogs.ShowAsync(prompt)) return;
        long number = long.Parse(prompt.Text.Trim(), CultureInfo.InvariantCulture);

        // Read once, so the confirmation and RunAsync agree even if the printer state changes
        // between the dialog and the run.
        bool noPrinter = NoCheckPrinter;
        if (noPrinter)
        {
            string what = string.Create(CultureInfo.InvariantCulture,
                $"{row.DealerCode}'s check of {row.AmountText} on number {number}");
            string list = string.Create(CultureInfo.InvariantCulture,
                $"  {number,-8} {row.DealerCode,-7} {row.Payee,-30} {row.AmountText,10}");
            if (!await RecordWithoutPrinterAsync("Print this check (F7)", what, list)) return;
        }

        // A single new check is recorded with the Same numbering mode and no reason. The reason is
        // asked for only when printing again.
        await RunAsync("Print " + row.DealerCode + "'s " + Month.Name + " check on " + number, by => Book.PrintOneCheck(Month, row.Due.PaysFor, number, ReprintNumbers.Same, null, by, CheckBookId), "printed", overridden: guard.Value.Warning, printerMissing: noPrinter);
    }

    /// <summary>Voids a check number the cashier could not use. The number is never used again.</summary>
    private async Task VoidAsync()
    {
        PromptViewModel number = NumberPrompt("Void a check number (F8)", "The check number to void. It is never used again.",
                                              SelectedRow?.Due.Number?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        if (!await _services.Dialogs.ShowAsync(number)) return;
        long n = long.Parse(number.Text.Trim(), CultureInfo.InvariantCulture);

        CheckRegister register = Book.CheckRegister(CheckBookId);
        CheckState state = register.StateOf(n);
        // The wording depends on the number's state now. An issued check leaves its settlement
        // unpaid, a void one is already void, and any other number is a blank sheet. The book
        // still decides the outcome.
        string what = state == CheckState.Issued && register.IssueOf(n) is { } issue
            ? $"check {n} {CheckRegister.Describe(issue)} - that settlement is then unpaid until its check is printed again"
            : state == CheckState.Voided ? $"check {n}, which is already void" : $"check {n}, a blank sheet";

        PromptViewModel why = new(
            "Why is it void?", "Voiding " + what + ". Say why (spoiled, torn up, lost...).", string.Empty,
            t => string.IsNullOrWhiteSpace(t) ? "Say why the check is void." : null);
        if (!await _services.Dialogs.ShowAsync(why)) return;

        // print is false, so a void records and logs without printing, and an empty plan is not
        // reported as a failure.
        await RunAsync($"Void check {n}", by => Book.VoidCheck(n, why.Text, by, CheckBookId), "voided", print: false);
    }

    private async Task AlignmentAsync()
    {
        // Busy disables every other command while the page prints. The finally block clears it
        // even if printing throws.
        IsBusy = true;
        try
        {
            CheckPage page = CheckLayout.AlignmentPage(Stock, _services.Settings.Store.StoreName, Today);
            PreviewPage = page;
            PreviewLabel = "Alignment page - print it on plain paper";
            ICheckPrinter printer = _services.Devices.CheckPrinter;
            // This prints straight to the device without the PIN or any record, so it is allowed
            // on a read-only register.
            DeviceResult result = await printer.PrintAsync(new CheckPages("Check alignment test", new[] { page }));
            if (!result.Succeeded)
            {
                ActionMessage = "The alignment page did not print: " + result.Message;
                ActionFailed = true;
                return;
            }
            ActionMessage = "The alignment page printed on " + printer.DisplayName + ". Hold it against a blank check; " +
                            "adjust in Settings (F12), Devices, Check printer.";
            ActionFailed = false;
        }
        finally { IsBusy = false; }
    }

    private async Task RegisterAsync()
        => await _services.Dialogs.ShowAsync(new CheckRegisterViewModel(_services, CheckBookId));

    /// <summary>
    /// Asks for the reprint numbers: the same numbers, or the same checks voided and new ones - then
    /// the first number of those - and why the checks are printed again. Null when cancelled.
    /// </summary>
    private async Task<(ReprintNumbers mode, long? firstNew, string why)?> ChooseNumbersAsync(string what)
    {
        // When the register has no next number, the suggestion falls back to 1.
        long next = Book.CheckRegister(CheckBookId).Next ?? 1;
        LookupViewModel choice = new(what + " - which numbers?", ("Key", "Numbers", "When"),
            _ => new[]
            {
                new LookupRow(ReprintNumbers.Same, "1", "The same numbers", "Stock not used", false, ""),
                new LookupRow(ReprintNumbers.VoidAndRenumber, "2", string.Create(CultureInfo.InvariantCulture, $"Void them, print from {next}"), "Stock spoiled", false, ""),
            });
        if (!await _services.Dialogs.ShowAsync(choice) || choice.SelectedValue is not ReprintNumbers mode) return null;

        // Voiding and printing on new numbers asks for the first new check's number - the one on the first
        // sheet of the check stock loaded now, so the register's next is its natural suggestion.
        long? firstNew = null;
        // Only the VoidAndRenumber mode needs a first new number. The Same mode passes null.
        if (mode == ReprintNumbers.VoidAndRenumber)
        {
            PromptViewModel first = NumberPrompt("First new number", "The number on the first sheet of check stock loaded now.",
                                                 next.ToString(CultureInfo.InvariantCulture));
            if (!await _services.Dialogs.ShowAsync(first)) return null;
            firstNew = long.Parse(first.Text.Trim(), CultureInfo.InvariantCulture);
        }

        PromptViewModel why = new(
            "What happened?",
            "Why the checks are printed again (kept in the check register).",
            "Jammed in the printer",
            t => string.IsNullOrWhiteSpace(t) ? "Say what happened." : null);
        // The reason is trimmed before it is kept. The validator rejects blank text, so the reason
        // is never empty.
        return await _services.Dialogs.ShowAsync(why) ? (mode, firstNew, why.Text.Trim()) : null;
    }

    /// <summary>
    /// Warns before issuing a check when this register may not have every sale of the month yet.
    /// Null when the cashier stops; otherwise the accepted warning, if any.
    /// </summary>
    private async Task<(bool Proceed, string? Warning)?> GuardAsync(string lead)
    {
        var (proceed, warning) = await SyncGuard.CheckAsync(_services, Month, "Vendor checks",
                                                            lead + ": this register may not have every sale of the month yet.", "Print anyway (admin PIN)");
        // A refusal sets the message here, so callers just return on null.
        if (!proceed)
        {
            ActionMessage = "Not printed: another register may have sales from " + Month.Name + " this register hasn't received " +
                            "yet. Switch it on, let it connect, then print.";
            ActionFailed = true;
            return null;
        }
        return (proceed, warning);
    }

    /// <summary>
    /// Asks the admin PIN, records the action, logs each entry, then prints what the run still owes
    /// and says plainly what happened. <paramref name="printerMissing"/> marks a run recorded with no
    /// check printer: it says the checks print once the printer is set up.
    /// </summary>
    private async Task RunAsync(string what, Func<PostedBy, CheckPlan> record, string done, bool print = true, string? overridden = null, bool printerMissing = false)
    {
        IsBusy = true;
        // Set only once the book has recorded, so the finally block re-suggests a first number
        // after a change. A refused or failed attempt keeps the number the clerk entered.
        bool recorded = false;
        try
        {
            // The PIN check comes before any record, so a refusal leaves the register untouched.
            // The sync override reason travels with the request.
            AuthorizationResult approval = await _services.Authorization.RequireAsync(Permission.DealerChecks, SyncGuard.Reason(what, overridden));
            if (!approval.Granted) { ActionMessage = approval.Refusal ?? "Not allowed."; ActionFailed = true; return; }

            CheckPlan plan;
            try
            {
                plan = record(_services.PostedBy(approval));
                recorded = true;
                // The override is logged only after the record succeeds, so a failed record leaves
                // no override entry.
                if (overridden is not null) SyncGuard.RecordOverride(_services, what, overridden, approval);
            }
            catch (CheckNumberUsedException ex)
            {
                // The book has refused a used number and reports the next free one. It becomes the
                // first number, so F9 can be pressed again after reloading the stock.
                FirstNumber = ex.Next.ToString(CultureInfo.InvariantCulture);
                ActionMessage = ex.Message + " Load the stock with that number on top and print again.";
                ActionFailed = true;
                return;
            }
            catch (InvalidOperationException ex) { ActionMessage = ex.Message; ActionFailed = true; return; }

            // Every entry is logged before printing, so the log shows what was recorded even when
            // the printer then fails.
            foreach (CheckEntry entry in plan.Entries)
                _services.Log.Write("Vendor accounts", entry.Action switch
                {
                    CheckAction.Voided => $"check {entry.Number} voided: {entry.Note}",
                    CheckAction.Reprinted => $"check {entry.Number} reprinted ({entry.DealerCode} {Money.Format(entry.Amount)}): {entry.Note}",
                    _ => $"check {entry.Number} issued to {entry.DealerCode} for {Money.Format(entry.Amount)}",
                });

            // An empty plan means another register got there first. This is reported as a failure,
            // with counts read fresh from the book.
            if (print && plan.Entries.Count == 0)
            {
                ActionMessage = NothingRecorded();
                ActionFailed = true;
                return;
            }

            string voided = (plan.Voided.Count == 0 ? string.Empty : " Voided: " + string.Join(", ", plan.Voided) + ".")
                          + (plan.Held.Count == 0 ? string.Empty : " " + string.Join(" ", plan.Held));
            // A void prints nothing, and a plan with entries but nothing to print is still a
            // success.
            if (!print || plan.ToPrint.Count == 0)
            {
                ActionMessage = "Recorded: " + what.ToLowerInvariant() + "." + voided;
                ActionFailed = false;
                return;
            }
            if (printerMissing)
            {
                ActionMessage = $"{Capital(plan.NumbersText)} {(plan.ToPrint.Count == 1 ? "is" : "are")} recorded, not printed: no " +
                                "check printer is set up on this register." + voided + " Once one is (Settings (F12) > Devices), F6 prints " +
                                (plan.ToPrint.Count == 1 ? "it" : "them") + " on the same numbers.";
                ActionFailed = true;
                return;
            }

            ICheckPrinter printer = _services.Devices.CheckPrinter;
            // Printing comes after the record, so a failed print leaves the numbers issued. The
            // message therefore points to F6 rather than to printing again.
            DeviceResult result = await printer.PrintAsync(CheckLayout.Pages(plan.ToPrint, printer.Stock));
            if (!result.Succeeded)
            {
                ActionMessage = $"{Capital(plan.NumbersText)} {(plan.ToPrint.Count == 1 ? "is" : "are")} recorded but did not print: " + result.Message + " " +
                                "If nothing came out, F6 prints them again on the same numbers; if the stock was spoiled, F6 voids those " +
                                "numbers and uses new ones.";
                ActionFailed = true;
                return;
            }

            ActionMessage = $"{Capital(plan.NumbersText)} {done} on {printer.DisplayName}, {Money.Format(plan.Total)} together." +
                            voided + " Check each against the list.";
            ActionFailed = false;
        }
        finally { IsBusy = false; Refresh(recorded); }
    }

    /// <summary>
    /// Why a run recorded nothing, read off the month's due checks as they stand now: with checks
    /// still to print, another register may have printed them a moment ago; with none left, the
    /// month's checks were printed on another register.
    /// </summary>
    private string NothingRecorded()
    {
        IReadOnlyList<CheckDue> due = CheckRuns.Due(Book.PostedSettlement(Month), Book.CheckRegister(CheckBookId));
        int printed = due.Count(d => d.Printed), toPrint = due.Count - printed;
        string record = printed + " printed, " + toPrint + " to print";
        return toPrint > 0
            ? "Nothing printed here: nothing was recorded - another register may have printed it a moment " +
              "ago. " + Month.Name + ": " + record + "."
            : "Nothing printed here: the " + Month.Name + " checks were printed on another register a moment " +
              "ago - " + record + ".";
    }

    private static string Capital(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>A prompt for a check number: digits only, above zero.</summary>
    private static PromptViewModel NumberPrompt(string title, string label, string text)
        => new(title, label, text, t => long.TryParse(t.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long n) && n > 0 && n <= 999_999_999
            ? null : "A check number is digits only, above zero.");

    partial void OnSelectedRowChanged(CheckRowViewModel? value)
    {
        // A new highlight changes the preview and whether F7 can run.
        ShowSelected();
        RefreshActions();
    }

    /// <summary>
    /// The commands depend on IsBusy, so they are re-evaluated whenever it changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshActions();
}
