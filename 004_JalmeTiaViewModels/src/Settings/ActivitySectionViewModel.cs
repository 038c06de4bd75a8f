using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Data.Activity;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The area this register has been working through, in a sentence a clerk reads without knowing any
/// of this software's words: what sold, what was returned, what a vendor said, who signed in.
///
/// It is shown only while Settings is unlocked with the admin PIN.
///
/// The start is today, and period, kind, person, vendor, register and words are told apart in the
/// line the list promises, without reading it: the period and the kind on drop-downs (F2..F7 pick
/// them), the rest on their own keys. The list takes in A PAGE AT A TIME, newest first, and older
/// lines are read as you move down to the last line - or by Alt+O ("Older lines").
/// </summary>
public sealed partial class ActivitySectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    /// <summary>
    /// How many lines each older read moves down onto the list: enough to page a screenful of
    /// history, few enough to read up front without the screen freezing.
    /// </summary>
    public const int PageSize = 100;

    public const string SecurityNote =
        "Security events (locks, wrong PINs, admin unlocks) are from this register only: each " +
        "register keeps its own security log. Everything else is the whole shop's, from every register.";

    public const string LockedNote =
        "The activity is shown only with the admin PIN: Alt-U unlocks Settings.";

    private readonly RegisterServices _s;
    private ActivityFeed? _feed;
    private bool _shown;
    private bool _reading;

    public ActivitySectionViewModel(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;

        ShowCommand = new AsyncRelayCommand(ShowAsync, CanShow);
        // ReadMore is wrapped in a lambda so it is a plain Action for the command. Its enabled
        // state is refreshed by OnMoreChanged.
        OlderCommand = new RelayCommand(() => ReadMore(), () => !Locked && More);
        PrintCommand = new AsyncRelayCommand(PrintAsync, CanPrint);
        EmailCommand = new AsyncRelayCommand(EmailAsync,
            () => CanPrint() && _s.Mail != null && !_s.Standing.IsReadOnly);
        Keys =
        [
            new RailAction("F2", "Today", PeriodCommand(ActivityPeriod.Today)) { Help =
                "Settings > Activity: shows only what happened today (the Dates drop-down too)." },
            new RailAction("F3", "Yesterday", PeriodCommand(ActivityPeriod.Yesterday)) { Help =
                "Settings > Activity: shows only what happened yesterday." },
            new RailAction("F4", "This week", PeriodCommand(ActivityPeriod.ThisWeek)) { Help =
                "Settings > Activity: shows what happened since Monday." },
            new RailAction("F5", "This month", PeriodCommand(ActivityPeriod.ThisMonth)) { Help =
                "Settings > Activity: shows what happened since the 1st of the month." },
            new RailAction("F6", "All dates", PeriodCommand(ActivityPeriod.All)) { Help =
                "Settings > Activity: shows everything, newest first - older lines are read as you " +
                "page down." },
            new RailAction("F7", "Kind", new RelayCommand(NextKind, () => !Locked)) { Help =
                "Settings > Activity: shows the next kind - sales, returns and voids, vendors and " +
                "booths, users and security, settings and registers - then every kind again (the Kind " +
                "drop-down picks one outright)." },
            new RailAction("Alt+P", "Person", new AsyncRelayCommand(AskPersonAsync, () => !Locked),
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: type a person's name (or part of it) to show only what they " +
                "did. Empty shows everyone." },
            new RailAction("Alt+V", "Vendor", new AsyncRelayCommand(AskVendorAsync, () => !Locked),
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: type a vendor's code to show only the lines about them - " +
                "their sales, returns, record, booths, account and checks. Empty shows every " +
                "vendor." },
            new RailAction("Alt+R", "Register", new AsyncRelayCommand(AskRegisterAsync, () => !Locked),
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: type a register's number to show only what that register did. " +
                "Empty shows every register." },
            new RailAction("Alt+F", "Find words", new AsyncRelayCommand(AskSearchAsync, () => !Locked),
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: type words to show only the lines that hold them all (an " +
                "invoice number, an amount, a name). Empty shows every line." },
            new RailAction("Alt+C", "Clear filters", new RelayCommand(ClearFilters, () => !Locked),
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: takes off every filter - all dates, every kind, everyone, every " +
                "vendor and register, no words." },
            new RailAction("Enter", "Show in full", ShowCommand,
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: shows the highlighted line in full - everything its record says, " +
                "in words." },
            new RailAction("Alt+O", "Older lines", OlderCommand,
                RailTone.Normal, ShowOnRail: true) { Help =
                "Settings > Activity: reads the next page of older lines onto the end of the list. " +
                "Moving down to the last line (PgDn, End or the arrow) does the same." },
            new RailAction("F9", "Print", PrintCommand,
                RailTone.Primary, ShowOnRail: true) { Help =
                "Settings > Activity: prints the list on show on the report printer chosen in " +
                "Settings." },
            new RailAction("Alt+E", "Email", EmailCommand,
                RailTone.Normal, ShowOnRail: true) { Help =
                "Emails the report on show as a PDF laid out like the printed page - to the address(es) " +
                "you type or pick, starting with the last ones it went to - from your own mail account " +
                "or the shop's (Settings > Email). The main register sends it." },
        ];
    }

    public override string Title => "Activity";

    public override bool OnCards => true;

    public override string SearchTerms => "log entries history what happened";

    public override bool SavesNothing => true;

    public override string? Validate() => null;

    /// <summary>It keeps nothing: reading the list back is not a change to take away with Cancel.</summary>
    public override void Apply()
    {
    }

    /// <summary>
    /// The rail actions delivered while ACTIVITY is open. Alt+P/V/R/F are the picks from the whole
    /// log, F7 the next kind. Enter shows the highlighted line in full, Alt+O (or down to the last
    /// line) the next page of older lines, F9 the report on show.
    /// </summary>
    public IReadOnlyList<RailAction> Keys { get; }

    /// <summary>
    /// The highlighted line. Moving onto the last line reads the next page of older lines.
    /// </summary>
    [ObservableProperty]
    public partial ActivityRow? Selected { get; set; }

    /// <summary>The period the list is bounded to.</summary>
    [ObservableProperty]
    public partial ActivityPeriod Period { get; private set; }

    /// <summary>The kind the list is narrowed to; "every kind" when nothing is picked.</summary>
    [ObservableProperty]
    public partial ActivityKind? Kind { get; private set; }

    /// <summary>Who did it, read as part of their name; empty: everyone.</summary>
    [ObservableProperty]
    public partial string Person { get; private set; } = string.Empty;

    /// <summary>The vendor the lines are about, read as his code; empty: every vendor.</summary>
    [ObservableProperty]
    public partial string Vendor { get; private set; } = string.Empty;

    /// <summary>The register the lines are from; nothing: every register.</summary>
    [ObservableProperty]
    public partial int? Register { get; private set; }

    /// <summary>Words every line must hold; empty: every line.</summary>
    [ObservableProperty]
    public partial string Search { get; private set; } = string.Empty;

    /// <summary>True while older lines are still to be read past by Older lines or by moving down the list.</summary>
    [ObservableProperty]
    public partial bool More { get; private set; }

    /// <summary>
    /// Gets what the list holds, or why it is empty: it is drawn at the top of the list, above the
    /// lines.
    /// </summary>
    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    [ObservableProperty] public partial string PrintStatus { get; private set; } = string.Empty;

    [ObservableProperty] public partial bool PrintFailed { get; private set; }

    [ObservableProperty]
    public partial bool IsPrinting { get; private set; }

    /// <summary>
    /// Gets the list, newest first, one line to a row: a page at first, and a page more each time
    /// older lines are read. The earliest is the last row.
    /// </summary>
    public ObservableCollection<ActivityRow> Rows { get; } = new();

    /// <summary>
    /// Gets the chronologies the drop-down offers, in the order a clerk meets them: a day first,
    /// then a week, then a month, then everything.
    /// </summary>
    public IReadOnlyList<Choice<ActivityPeriod>> Periods { get; } = new[]
    {
        new Choice<ActivityPeriod>(ActivityPeriod.Today, PeriodName(ActivityPeriod.Today)),
        new Choice<ActivityPeriod>(ActivityPeriod.Yesterday, PeriodName(ActivityPeriod.Yesterday)),
        new Choice<ActivityPeriod>(ActivityPeriod.ThisWeek, PeriodName(ActivityPeriod.ThisWeek)),
        new Choice<ActivityPeriod>(ActivityPeriod.ThisMonth, PeriodName(ActivityPeriod.ThisMonth)),
        new Choice<ActivityPeriod>(ActivityPeriod.All, PeriodName(ActivityPeriod.All)),
    };

    /// <summary>
    /// Gets the kinds the Kind drop-down offers: every kind for the whole list, then the five
    /// families.
    /// </summary>
    public IReadOnlyList<Choice<ActivityKind?>> Kinds { get; } = new Choice<ActivityKind?>[]
    {
        new(null, "Every kind"),
        new(ActivityKind.Sales, "Sales"),
        new(ActivityKind.ReturnsAndVoids, "Returns and voids"),
        new(ActivityKind.VendorsAndBooths, "Vendors and booths"),
        new(ActivityKind.UsersAndSecurity, "Users and security"),
        new(ActivityKind.SettingsAndSync, "Settings and registers"),
    };

    /// <summary>
    /// Gets the picked period as a drop-down entry; setting one loads that chronology's list.
    /// </summary>
    public Choice<ActivityPeriod> SelectedPeriod
    {
        // This relies on Periods holding an entry for every value Period can take. First throws on
        // a value the list lacks.
        get => Periods.First(p => p.Value == Period);
        set
        {
            // The drop-down writes back the entry it was given. Ignoring the same period avoids a
            // second reload, and a locked screen ignores picks.
            if (value is null || value.Value == Period || Locked)
            {
                return;
            }

            SetPeriod(value.Value);
        }
    }

    /// <summary>
    /// Gets the picked kind as a drop-down entry; setting one loads that kind's lines.
    /// </summary>
    public Choice<ActivityKind?> SelectedKind
    {
        get => Kinds.First(k => k.Value == Kind);
        set
        {
            // Same rule as SelectedPeriod: only a different kind, and only while unlocked, reloads
            // the list.
            if (value is not null && value.Value != Kind && !Locked)
            {
                Kind = value.Value;
                Reload();
            }
        }
    }

    /// <summary>Gets whether the log is showing at all: it is while Settings is unlocked.</summary>
    public bool Showing => !Locked;

    /// <summary>
    /// Gets what is shown as ONE line: the period, the kind, the person, the vendor, the register
    /// and the words, joined. The screens show <see cref="ShowingParts"/> instead, one part
    /// to a button; this still reads a line for anything that wants one.
    /// </summary>
    public string ShowingText => FiltersText();

    /// <summary>
    /// Gets what is shown, one part to a button — "Today", "Sales", "By Ada", "Vendor SH0013".
    /// A period and a kind always have one.
    /// </summary>
    public IReadOnlyList<string> ShowingParts
    {
        get
        {
            string kind = KindName(Kind);

            // KindName never returns an empty string, so kind[0] is always there. Only the first
            // letter is raised: "returns and voids" becomes "Returns and voids".
            var parts = new List<string> { PeriodName(Period), char.ToUpperInvariant(kind[0]) + kind[1..] };
            if (Person.Length > 0)
            {
                parts.Add("By " + Person);
            }

            if (Vendor.Length > 0)
            {
                parts.Add("Vendor " + Vendor);
            }

            if (Register is { } number)
            {
                parts.Add($"Register {number}");
            }

            if (Search.Length > 0)
            {
                parts.Add($"Holding \"{Search}\"");
            }

            return parts;
        }
    }

    /// <summary>Gets the chosen line in words, for the Full tab.</summary>
    public string InFull => Selected?.InFull ?? string.Empty;

    public IRelayCommand OlderCommand { get; }

    public IAsyncRelayCommand PrintCommand { get; }

    /// <summary>
    /// The rail's E: the report on show, emailed as a PDF laid out like the printed page.
    /// </summary>
    public IAsyncRelayCommand EmailCommand { get; }

    public IAsyncRelayCommand ShowCommand { get; }

    /// <summary>
    /// The name a period shows in. The drop-down offers the same words, so a clerk meets one name
    /// wherever this list is picked.
    /// </summary>
    public static string PeriodName(ActivityPeriod period) => period switch
    {
        ActivityPeriod.Today => "Today",
        ActivityPeriod.Yesterday => "Yesterday",
        ActivityPeriod.ThisWeek => "This week",
        ActivityPeriod.ThisMonth => "This month",
        _ => "All dates",
    };

    /// <summary>The name a kind shows in, lower-cased.</summary>
    public static string KindName(ActivityKind? kind) => kind switch
    {
        ActivityKind.Sales => "sales",
        ActivityKind.ReturnsAndVoids => "returns and voids",
        ActivityKind.VendorsAndBooths => "vendors and booths",
        ActivityKind.UsersAndSecurity => "users and security",
        ActivityKind.SettingsAndSync => "settings and registers",
        _ => "every kind",
    };

    /// <summary>
    /// Gets every filter in effect, as the one line the clerk checks the list against before
    /// asking to print it — and the one the printed report carries.
    /// </summary>
    private string FiltersText()
    {
        return $"{PeriodName(Period)}, {KindName(Kind)}, " +
            $"{(Person.Length == 0 ? "anyone" : "by \"" + Person + "\"")}, " +
            $"{(Vendor.Length == 0 ? "every vendor" : "vendor " + Vendor)}, " +
            $"{(Register is { } number ? $"Register {number}" : "every register")}" +
            (Search.Length == 0 ? "." : $", holding \"{Search}\".");
    }

    public ActivityQuery Query()
    {
        // The days are counted from the business date the register's clock gives, not the
        // machine's calendar date.
        var today = BusinessDate.Today(_s.Clock);

        (DateOnly FirstDay, DateOnly LastDay)? span = Period switch
        {
            ActivityPeriod.Today => (today, today),
            ActivityPeriod.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            ActivityPeriod.ThisWeek => (today.AddDays(-((7 + (int)today.DayOfWeek - 1) % 7)), today),
            ActivityPeriod.ThisMonth => (new DateOnly(today.Year, today.Month, 1), today),
            _ => null,
        };

        TimeSpan offset = _s.Clock.Now.Offset;

        // Every bound takes the offset the clock shows now, not the offset each day had. A range
        // that crosses a clock change is off by the difference at its far end.
        DateTimeOffset Start(DateOnly day) => new(day.ToDateTime(TimeOnly.MinValue), offset);

        return new ActivityQuery(
            span?.FirstDay is DateOnly first ? Start(first) : null,
            span?.LastDay is DateOnly last ? Start(last.AddDays(1)) : null,
            Kind,
            Register,
            Person.Length == 0 ? null : Person,
            Vendor.Length == 0 ? null : Vendor,
            Search.Length == 0 ? null : Search);
    }

    /// <summary>
    /// Shows the screen: the first time, the list is read, newest first, at most one page of it.
    /// </summary>
    public override void ShownNow()
    {
        base.ShownNow();
        _shown = true;
        // Later visits keep the list and position they had. Only the first visit, or a visit after
        // a lock, reads anew.
        if (!Locked && _feed is null)
        {
            Reload();
        }
    }

    /// <summary>
    /// Locked again: the log is no longer shown, and an unlock starts on a fresh list.
    /// </summary>
    protected override void OnLockedChanged()
    {
        OnPropertyChanged(nameof(Showing));

        if (Locked)
        {
            // The feed is dropped along with the rows, so an unlock builds a new one from the
            // filters then in force and never carries on from a stale position.
            _feed = null;
            Rows.Clear();
            Selected = null;
            More = false;
            Status = LockedNote;
            Refresh();
            return;
        }

        // An unlock only reads the list if the screen has already been shown. Otherwise the first
        // ShownNow does it.
        if (_shown)
        {
            Reload();
        }
    }

    /// <summary>
    /// Starts the list again, newest first, and reads at most one page of it. The earliest line is
    /// the last row: moving down to it reads older lines, a page at a time, until none is left.
    /// </summary>
    public void Reload()
    {
        // The filter texts are refreshed even when Locked, so the buttons show the current filters
        // whenever they are drawn.
        OnPropertyChanged(nameof(ShowingText));
        OnPropertyChanged(nameof(ShowingParts));
        Rows.Clear();
        Selected = null;

        if (Locked)
        {
            return;
        }

        _feed = new ActivityFeed(Query(), _s.Activity());
        ReadMore();
        // The first row is the newest line. On an empty list this leaves Selected null, and Show
        // stays disabled.
        Selected = Rows.FirstOrDefault();
    }

    private bool CanShow() => !Locked && Selected is not null;

    private bool CanPrint() => !Locked && !IsPrinting;

    /// <summary>
    /// Moves a page of lines down behind the list (at most one is read at a time: a keystroke
    /// repeating through it does nothing until the read ends).
    /// </summary>
    private void ReadMore()
    {
        // _reading makes a read ignore calls that come while it is still running, for example a
        // selection change raised while rows are being added.
        if (Locked || _feed is null || _reading)
        {
            return;
        }

        _reading = true;
        try
        {
            ReadPage(_feed);
        }
        finally
        {
            _reading = false;
        }

        // Commands whose CanExecute depends on Locked or Selected are told to look again once the
        // rows have changed.
        Refresh();
    }

    /// <summary>Reads a page off a feed already started.</summary>
    private void ReadPage(ActivityFeed feed)
    {
        // Reload clears Rows first, so a fresh feed always reads its first page even while More
        // still holds the old list's false. After that, a feed that said it was done is not asked
        // again.
        if (!More && Rows.Count > 0)
        {
            return;
        }

        ActivityPage page = feed.Next(PageSize);
        foreach (ActivityItem item in page.Items)
        {
            Rows.Add(Row(item));
        }

        More = page.More;
        // An empty list with nothing more tells apart a register with no history at all from
        // filters that match nothing.
        Status = Rows.Count == 0 && !More
            ? _s.Activity().Count == 0
                ? "This register keeps no history: it is not on its database (a demonstration in memory)."
                : "Nothing matches."
            : $"{Rows.Count} line{(Rows.Count == 1 ? string.Empty : "s")}, newest first." +
                (More
                    ? page.SearchedBackTo is { } back
                        ? " Looked back to " + ActivityReport.When(back) +
                            " so far - moving down or Alt+O looks further."
                        : " Moving down past the last line (PgDn, End) or Alt+O reads older lines."
                    : " That is all.");
    }

    private ActivityRow Row(ActivityItem item)
    {
        return new ActivityRow(
            item,
            ActivityReport.When(item.At),
            item.Who.Length == 0 ? "-" : item.Who,
            RegisterName(item.Register));
    }

    /// <summary>
    /// The register a line is from, by its name where the shop's list of registers has one, with
    /// the number kept, so two registers that share a name are still told apart.
    /// </summary>
    private string RegisterName(int? number)
    {
        if (number is not { } which)
        {
            return "-";
        }

        // The register list is read again for each row, so a register renamed after a page was
        // read shows its new name only on rows read later.
        string? name = _s.Registers.Current().Find(which)?.Name;

        return string.IsNullOrWhiteSpace(name) ? $"Register {which}" : $"Register {which} ({name})";
    }

    private RelayCommand PeriodCommand(ActivityPeriod period) =>
        new(() => SetPeriod(period), () => !Locked);

    private void SetPeriod(ActivityPeriod period)
    {
        Period = period;
        Reload();
    }

    private void NextKind()
    {
        Kind = Kind switch
        {
            null => ActivityKind.Sales,
            ActivityKind.Sales => ActivityKind.ReturnsAndVoids,
            ActivityKind.ReturnsAndVoids => ActivityKind.VendorsAndBooths,
            ActivityKind.VendorsAndBooths => ActivityKind.UsersAndSecurity,
            ActivityKind.UsersAndSecurity => ActivityKind.SettingsAndSync,
            _ => null,
        };
        Reload();
    }

    private void ClearFilters()
    {
        Period = ActivityPeriod.All;
        Kind = null;
        Person = string.Empty;
        Vendor = string.Empty;
        Register = null;
        Search = string.Empty;
        Reload();
    }

    private async Task<string?> AskAsync(
        string title,
        string label,
        string text,
        Func<string, string?>? validate = null)
    {
        var prompt = new PromptViewModel(title, label, text, validate, "Show", true);

        // Cancel returns null, and the callers leave their filter unchanged. OK on empty text
        // returns an empty string, which clears that filter.
        return await _s.Dialogs.ShowAsync(prompt) ? (prompt.Text ?? string.Empty).Trim() : null;
    }

    private async Task AskPersonAsync()
    {
        string? name = await AskAsync(
            "Activity by one person",
            "Their name, or part of it (empty: everyone)",
            Person);

        if (name is null)
        {
            return;
        }

        Person = name;
        Reload();
    }

    private async Task AskVendorAsync()
    {
        string? code = await AskAsync(
            "Activity about one vendor",
            "The vendor's code (empty: every vendor)",
            Vendor);

        if (code is null)
        {
            return;
        }

        // Vendor codes are kept upper-cased, so "sh0013" and "SH0013" name the same filter.
        Vendor = code.ToUpperInvariant();
        Reload();
    }

    private async Task AskRegisterAsync()
    {
        string? number = await AskAsync(
            "Activity of one register",
            "The register's number (empty: every register)",
            Register?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            t => t.Trim().Length > 0 &&
                (!int.TryParse(t.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0)
                    ? "Type a register's number, such as 2 - or nothing for every register."
                    : null);

        if (number is null)
        {
            return;
        }

        // This parses with the same style and culture as the check above, so text that passed it
        // parses here. The text was already trimmed in AskAsync.
        Register = number.Length == 0 ? null : int.Parse(number, NumberStyles.None, CultureInfo.InvariantCulture);
        Reload();
    }

    private async Task AskSearchAsync()
    {
        string? words = await AskAsync(
            "Find in the activity",
            "Words every line must hold (empty: every line)",
            Search);

        if (words is null)
        {
            return;
        }

        Search = words;
        Reload();
    }

    /// <summary>Shows the chosen line in full: everything its record says.</summary>
    private async Task ShowAsync()
    {
        if (Selected is not { } row)
        {
            return;
        }

        string text =
            $"{row.What}\n\n" +
            $"When: {row.When}\n" +
            $"Who: {(row.Who == "-" ? "not recorded" : row.Who)}\n" +
            $"Register: {row.Register}\n\n" +
            string.Join("\n", row.Item.Detail.Select(ActivityText.Clean));

        await _s.Dialogs.ShowAsync(new MessageViewModel("Activity in full", text));
    }

    /// <summary>
    /// The report for the list on show — the shown lines, newest first, and the filters telling
    /// which lines they are.
    /// </summary>
    public ReportDocument Document()
    {
        var items = new List<ActivityItem>();
        // The report holds only the rows read so far. More is passed along so the report can show
        // whether older lines were left out.
        items.AddRange(Rows.Select(r => r.Item));

        ReportDocument report = ActivityReport.Render(
            items, _s.Settings.Store.StoreName, _s.Clock.Now,
            _s.Settings.Station.StationName, "Showing: " + FiltersText(), More);

        // In sample mode every report is stamped, whether it is printed or emailed.
        return _s.SampleMode ? DemoMark.Stamp(report) : report;
    }

    private async Task PrintAsync()
    {
        IsPrinting = true;
        try
        {
            var printer = _s.Devices.ReportPrinter;

            var result = await printer.PrintAsync(Document());

            PrintFailed = !result.Succeeded;
            PrintStatus = result.Succeeded
                ? $"Printed on {printer.DisplayName}. F9 prints another copy."
                : $"The list did not print: {result.Message} F9 tries again.";
        }
        finally
        {
            IsPrinting = false;
        }
    }

    private async Task EmailAsync()
    {
        // Email shares IsPrinting with Print, so while either is running both are disabled through
        // CanPrint.
        IsPrinting = true;
        try
        {
            var outcome = await ReportEmail.SendAsync(
                _s, Document(), new ReportMailing("settings-activity", "Activity"));
            // When the send says nothing, the status from the last print or email is kept.
            if (outcome.Said.Length > 0)
            {
                PrintStatus = outcome.Said;
                PrintFailed = outcome.Failed;
            }
        }
        finally
        {
            IsPrinting = false;
        }
    }

    private void Refresh()
    {
        foreach (var key in Keys)
        {
            key.Command.NotifyCanExecuteChanged();
        }
    }

    partial void OnSelectedChanged(ActivityRow? value)
    {
        ShowCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(InFull));
        // Landing on the last row reads the next page. Reload first sets Selected to null and only
        // then picks the first row, so this runs on a fresh list only when that first row is also
        // the last one. Then a second page is read straight away.
        if (value is not null && More && Rows.Count > 0 && ReferenceEquals(value, Rows[^1]))
        {
            ReadMore();
        }
    }

    partial void OnPeriodChanged(ActivityPeriod value)
    {
        OnPropertyChanged(nameof(SelectedPeriod));
    }

    partial void OnKindChanged(ActivityKind? value)
    {
        OnPropertyChanged(nameof(SelectedKind));
    }

    partial void OnMoreChanged(bool value)
    {
        // Alt+O is enabled only while More is true, so it follows each page that is read.
        OlderCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsPrintingChanged(bool value)
    {
        // Each rail command is re-checked, so Print and Email turn off while one runs and turn
        // back on afterwards.
        Refresh();
    }
}
