using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// Month-end settlement: one statement per vendor - their sales for the month against what the
/// mall took from them - and the check each vendor is to be sent.
///
/// Until <c>F5</c> posts it, the settlement is only a preview, worked out again on every change
/// (<see cref="Refresh"/>); a preview can be printed again and again. Once posted it is never edited.
/// </summary>
public sealed class SettlementViewModel : PrintedReportViewModel
{
    /// <summary>Opens on the month just ended.</summary>
    public SettlementViewModel(RegisterServices services) : base(services)
    {
        // The switch stops at LastMonth, so the current, unfinished month can never be shown or
        // posted.
        LastMonth = BillingMonth.Of(BusinessDate.Today(services.Clock)).Previous;
        _month = LastMonth;
        Refresh();
    }

    /// <summary>Which month's statements are under the F2/F3 switch.</summary>
    public BillingMonth Month
    {
        get => _month;
        set
        {
            if (SetProperty(ref _month, value))
            {
                // A new month has a different set of vendors, so the page goes back to the summary
                // before anything indexes the new list.
                Page = 0;
                Refresh();
            }
        }
    }

    /// <summary>The month ended last - the furthest the switch will go.</summary>
    public BillingMonth LastMonth { get; }
    private BillingMonth _month;

    public override string Title => "Month-end settlement";

    /// <summary>The settlement for the shown month - the posted one, else a preview of what posting
    /// it now would do.</summary>
    public MonthEndSettlement Current { get; private set; } = null!;

    /// <summary>True once the shown month has been posted.</summary>
    public bool IsPosted { get; private set; }

    private string _firstCheckNumber = string.Empty;

    /// <summary>
    /// The number on the first sheet of check stock loaded; the rest follow in vendor order.
    /// Blank for none.
    /// </summary>
    public string FirstCheckNumber
    {
        get => _firstCheckNumber;
        // Every change rebuilds the preview, so check numbers are applied to it, or rejected,
        // right away.
        set { if (SetProperty(ref _firstCheckNumber, value)) Refresh(); }
    }

    /// <summary>Which page: 0 is the summary, any other is that vendor's statement in the
    /// settlement's order.</summary>
    public int Page { get; private set; }

    public IReadOnlyList<DealerStatement> Statements
        => [.. _statements.Select(s => s.Statement)];
    private List<(DealerSettlement Settlement, DealerStatement Statement)> _statements = new();

    private string _actionMessage = string.Empty;

    /// <summary>What the last button did, or why it was refused.</summary>
    public string ActionMessage
    {
        get => _actionMessage;
        private set => SetProperty(ref _actionMessage, value);
    }

    /// <summary>F5: posts the month.</summary>
    public IAsyncRelayCommand PostCommand => _post ??= new AsyncRelayCommand(PostAsync, () => !IsPrinting && CanPost && !Removed);
    private IAsyncRelayCommand? _post;

    /// <summary>True while the shown month is unposted and its settlement has no problem.</summary>
    public bool CanPost => !IsPosted && Current.Problem is null;

    protected override IEnumerable<RailAction> ChoiceActions() =>
    [
        new RailAction("F2", "Previous month", new RelayCommand(() => Month = Month.Previous, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "The month before - to reprint a settled month's statements.",
        },
        new RailAction("F3", "Next month", new RelayCommand(() => Month = Month.Next, () => !IsPrinting && Month < LastMonth), RailTone.Normal, true, null)
        {
            Help = "The month after, up to the month just ended.",
        },
        new RailAction("F4", "Check numbers", new AsyncRelayCommand(CheckNumbersAsync, () => !IsPrinting && !IsPosted && !Removed), RailTone.Normal, true, null)
        {
            Help = "The number on the first sheet of check stock loaded; the rest follow in vendor order. Checked against the check register when posted.",
        },
        new RailAction("F5", "Post settlement", PostCommand, RailTone.Positive, true, null)
        {
            Help = "Posts the month: each vendor's sales against what they owe, and their check. Needs the admin PIN; once posted it is never edited.",
        },
        new RailAction("F6", "Next statement", new RelayCommand(() => Turn(1), () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Shows the next vendor's statement (after the last, the summary again).",
        },
        new RailAction("Shift+F6", "Previous statement", new RelayCommand(() => Turn(-1), () => !IsPrinting), RailTone.Normal, false, "Shift-F6")
        {
            Help = "Shows the previous vendor's statement.",
        },
        new RailAction("F7", "Print all statements", new AsyncRelayCommand(PrintAllAsync, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Prints every vendor's statement and the summary on the report printer.",
        },
        new RailAction("F8", "Print checks", new AsyncRelayCommand(ChecksAsync, () => !IsPrinting && IsPosted && Current.CheckCount > 0), RailTone.Normal, true, null)
        {
            Help = "Once the month is posted: the check run - every vendor's check, numbered from the first on the stock, printed on the check printer.",
        },
    ];

    /// <summary>
    /// Works the shown month out again from the ledger, the booths and the month's sales, and
    /// shows it.
    /// </summary>
    public void Refresh()
    {
        var book = Services.DealerBook;
        var posted = Services.PostedBy();
        var preview = book.PreviewSettlement(Month, posted);
        // A bad first check number must not stop the screen from showing. The preview keeps no
        // numbers and the message explains why, while the text the user typed stays in
        // FirstCheckNumber.
        try { preview = preview.WithCheckNumbers(FirstCheckNumber); }
        catch (ArgumentException exception) { ActionMessage = exception.Message; }
        var saved = book.PostedSettlement(Month);
        // Posted means the ledger already holds this month's postings, so a fresh preview has
        // nothing left to post, and a saved settlement with vendors exists. Both must hold: a
        // month with no vendors also previews as nothing to post but has never been posted.
        IsPosted = preview.NothingToPost && saved.Dealers.Count > 0;
        Current = IsPosted ? saved : preview;
        var booths = book.Booths.Current();
        var all = book.Postings();

        // An unposted month shows its statements as if it were posted: the planned rent and the
        // settlement's own postings are added to the ledger.
        IReadOnlyList<AccountPosting> pending = IsPosted
            ? Array.Empty<AccountPosting>()
            : [.. book.PlannedRent(Month, posted), .. preview.Postings];

        var days = new ReportPeriod(Month.First, Month.Last, Month.Name);
        var sales = Services.Sales.Completed;
        var corrections = Services.Corrections.All();
        _statements = Current.Dealers.Select(d =>
        {
            var statement = DealerStatement.ForSettlement(
                DealerLedger.For(d.DealerCode, all.Concat(pending)), d, Month, booths);
            // The item list is attached to each statement, limited to this vendor's completed
            // sales within the month's own days.
            return (d, statement with
            {
                Items = VendorItems.For(sales, corrections, days, d.DealerCode, false),
                ItemsPeriod = days,
            });
        }).ToList();
        // The vendor count can shrink when the month or the ledger changes. Clamping keeps Page
        // inside 0..Count, so ShowPage never indexes past the list, and an empty settlement falls
        // back to the summary.
        Page = Math.Clamp(Page, 0, _statements.Count);
        ShowPage();
        // CanPost depends on IsPosted and Current.Problem, which were both just replaced, so F5
        // must re-evaluate.
        _post?.NotifyCanExecuteChanged();
    }

    /// <summary>Shows the summary, or the statement on the current page.</summary>
    private void ShowPage()
    {
        var store = Services.Settings.Store.StoreName;
        var station = Services.Settings.Station.StationName;
        var document = Page == 0
            ? DealerAccountReports.Summary(Current, store, Services.Clock.Now, station, IsPosted)
            : DealerAccountReports.Statement(_statements[Page - 1].Statement, store, Services.Clock.Now, station, !IsPosted);
        var s = Current;
        var figures = new List<ReportFigure>
        {
            new("Month", Month.Name),
            new("Status", IsPosted ? "Posted " + s.On.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "Preview - not posted", true),
            new("Vendors", s.Dealers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Net sales due to vendors", Money.Format(s.TotalNetSales)),
            new("Taken against what they owed", Money.Format(s.TotalDeductions)),
            new("Checks to write", s.CheckCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Checks, together", Money.Format(s.TotalChecks), true),
            new("Still owed by vendors", Money.Format(s.TotalOwed)),
        };
        if (s.TotalCardFees != 0m)
        {
            // Index 4 puts card fees straight after net sales, so they appear before the
            // deductions. The figure is left out when a month had no card fees.
            figures.Insert(4, new("Card fees", Money.Format(s.TotalCardFees)));
        }
        var shown = Page == 0 ? "the summary" : $"{_statements[Page - 1].Settlement.DealerCode}'s statement ({Page} of {_statements.Count})";
        var note = IsPosted
            ? $"{Month.Name} is posted. Showing {shown}; F6 moves between statements, F7 prints them all, F8 prints the checks."
            : PreviewNote();
        // A message from the last action is placed before the page note so the user sees it.
        // CheckNumbersAsync clears it when a new number is accepted.
        Show(document, figures, (ActionMessage.Length > 0 ? ActionMessage + " " : string.Empty) + note);

        string PreviewNote() => Current.Problem is { } problem
            ? $"{problem} Showing {shown}."
            : $"Preview of {Month.Name} - nothing is posted until F5. Showing {shown}; F6 moves between statements.";
    }

    /// <summary>
    /// Null on the summary page. The mailing, the approval and the subject then fall back to the
    /// base report's behaviour.
    /// </summary>
    private string? StatementCode => Page == 0 ? null : _statements[Page - 1].Settlement.DealerCode;

    protected override ReportMailing Mailing
    {
        get
        {
            var code = StatementCode;
            return code is null
                ? base.Mailing
                : ReportMailing.VendorStatement(code, Services.Dealers.Find(code)?.Email);
        }
    }

    protected override Func<string, Task<AuthorizationResult>>? EmailApproval
    {
        get
        {
            var code = StatementCode;
            // Sending a vendor's statement by email needs the report permission; the approval
            // names both the vendor and the address. The summary asks for no approval here.
            return code is null ? null : to => Services.Authorization.RequireAsync(Permission.DealerAccounts, $"Email {code}'s statement to {to}");
        }
    }

    protected override string? EmailSubject => StatementCode is null
        ? null
        : $"{Services.Settings.Store.StoreName}: your statement for {Month.Name}";

    private void Turn(int by)
    {
        var pages = _statements.Count + 1;
        // This wraps both ways over the summary and the statements. With 3 statements there are 4
        // pages, so Turn(-1) from page 0 gives ((0 - 1) % 4 + 4) % 4 = 3, the last statement, and
        // Turn(1) from 3 gives 0. The plain % would give -1 for the first case.
        Page = ((Page + by) % pages + pages) % pages;
        ShowPage();
    }

    /// <summary>F4: the number on the first sheet of check stock; blank takes them off.</summary>
    private async Task CheckNumbersAsync()
    {
        var prompt = new PromptViewModel(
            "Check numbers",
            "The number of the first check (the rest follow in vendor order). Blank for none.",
            FirstCheckNumber,
            validate: text => string.IsNullOrWhiteSpace(text) || text.Trim().All(char.IsAsciiDigit) && text.Trim().Length <= 12
                ? null
                : "A check number is digits only.");
        if (await Services.Dialogs.ShowAsync(prompt))
        {
            ActionMessage = string.Empty;
            // Trimmed to match what the validator accepted. Setting the property triggers Refresh.
            FirstCheckNumber = prompt.Text.Trim();
        }
    }

    private async Task PostAsync()
    {
        // PostCommand's CanExecute can be out of date by the time it runs, so the check is
        // repeated here.
        if (!CanPost)
        {
            return;
        }
        // A register that has not synced yet may still hold sales of the month.
        var gap = await SyncGuard.CheckAsync(Services, Month, "Post settlement (F5)",
            $"The {Month.Name} settlement is not posted: this register may not have every sale of the month yet.",
            "Post anyway (admin PIN)");
        // Refusing here posts nothing and asks for no PIN. If the admin overrode the sync gap,
        // that override is passed into the PIN reason and recorded after a successful post.
        if (!gap.Granted)
        {
            ActionMessage = "Not posted: another register may have sales from " +
                            $"{Month.Name} this register hasn't received yet. Switch it on, let it connect, then post it.";
            ShowPage();
            return;
        }
        // The confirmation text and the posting both use this one settlement, even though a
        // Refresh during the awaits below would replace Current.
        var snapshot = Current;
        var prompt = new ConfirmViewModel(
            "Post settlement (F5)",
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Post the {Month.Name} settlement for {snapshot.Dealers.Count} vendors: {snapshot.CheckCount} checks, " +
                $"{Money.Format(snapshot.TotalChecks)} together. It cannot be edited afterwards " +
                $"(a mistake is reversed on the vendor's account)."),
            "Post", false, "No");
        if (!await Services.Dialogs.ShowAsync(prompt))
        {
            return;
        }
        var title = $"Post the {Month.Name} settlement";
        // One PIN covers both the post and any sync override. The auth result goes into PostedBy,
        // so the postings name whoever approved them.
        var auth = await Services.Authorization.RequireAsync(Permission.DealerAccounts, SyncGuard.Reason(title, gap.Bypassed));
        if (!auth.Granted)
        {
            ActionMessage = auth.Refusal ?? "Not allowed.";
            ShowPage();
            return;
        }
        try
        {
            var postings = Services.DealerBook.PostSettlement(snapshot, FirstCheckNumber, Services.PostedBy(auth));
            // The override is logged only once the posting has succeeded. A failed post leaves no
            // override record.
            if (gap.Bypassed is not null)
            {
                SyncGuard.RecordOverride(Services, title, gap.Bypassed, auth);
            }
            Services.Log.Write("Vendor accounts", string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"settlement {Month} posted: {postings.Count} postings, {snapshot.CheckCount} checks {Money.Format(snapshot.TotalChecks)}"));
            ActionMessage = "Posted. F8 prints the checks; F7 prints every statement.";
        }
        catch (InvalidOperationException exception)
        {
            ActionMessage = exception.Message;
        }
        Refresh();
    }

    /// <summary>F8: the check run - what the vendors get paid with - once the month is posted.</summary>
    private async Task ChecksAsync()
    {
        await Services.Dialogs.ShowAsync(new CheckRunViewModel(Services, Month));
        // Printing checks may write to the check register, so the month is read again afterwards.
        Refresh();
    }

    /// <summary><c>F7</c>: the summary then every vendor's statement on the report printer.</summary>
    private async Task PrintAllAsync()
    {
        var store = Services.Settings.Store.StoreName;
        var station = Services.Settings.Station.StationName;
        var documents = new List<ReportDocument> { Covered(DealerAccountReports.Summary(Current, store, Services.Clock.Now, station, IsPosted)) };
        documents.AddRange(_statements.Select(s => Covered(DealerAccountReports.Statement(s.Statement, store, Services.Clock.Now, station, !IsPosted))));

        var printer = Services.Devices.ReportPrinter;
        int failed = 0;
        string? why = null;
        foreach (var document in documents)
        {
            var result = await printer.PrintAsync(document);
            if (!result.Succeeded)
            {
                failed++;
                // Only the first failure's reason is shown. Printing goes on through the remaining
                // pages.
                why ??= result.Message;
            }
        }
        ActionMessage = failed == 0
            ? $"Printed the summary and {documents.Count - 1} statements on {printer.DisplayName}."
            : $"{failed} of {documents.Count} pages did not print: {why}";
        ShowPage();
    }
}
