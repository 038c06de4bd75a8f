using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.TimeClock;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalmeTia.ViewModels.TimeClock;

/// <summary>Settings &gt; Time clock. The first section that is not
/// about money but about people and when they worked. Most of it is the
/// clock's roster, and that changes on its own - people are caught by F4 - so
/// the section's job in Edit mode is the parts a cashier cannot sensibly
/// change: the pay period, who is on the clock at all, and their codes.
/// <para>
/// Code numbers appear when they are made or renewed, and in the roster only
/// once the owner asks to show them. "Clocked in now" says who is in a back
/// room, which is the one thing the register could otherwise not tell an owner.
/// </para></summary>
public sealed partial class TimeClockSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    private readonly RegisterServices _s;
    private readonly StoreSettings _loaded;
    private readonly IReadOnlyDictionary<string, Guid> _versions;

    /// <summary>People on the clock first, then those taken off, each
    /// alphabetical.</summary>
    public ObservableCollection<ClockPersonRow> People { get; } = [];

    public TimeZoneInfo? Zone { get; init; }

    [ObservableProperty] public partial string ClockedInText { get; private set; } = "";
    [ObservableProperty] public partial string Message { get; private set; } = "";

    public override string Title => "Time clock";
    public override string SearchTerms =>
        "time clock clock in clock out hours punch punches pay period employees payroll";
    public override bool OnCards => true;
    protected override string LeaseSection => "time-clock";

    public IReadOnlyList<RailAction> Keys { get; }

    public IReadOnlyList<Choice<PayPeriodLength>> Lengths { get; } =
    [
        new(PayPeriodLength.Weekly, "Every week"),
        new(PayPeriodLength.EveryTwoWeeks, "Every two weeks"),
    ];

    public IReadOnlyList<Choice<DayOfWeek>> WeekStarts { get; } =
        Enum.GetValues<DayOfWeek>().Select(d => new Choice<DayOfWeek>(d, d.ToString())).ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWeekly), nameof(IsTwoWeeks), nameof(PeriodText))]
    private Choice<PayPeriodLength> selectedLength = new(PayPeriodLength.EveryTwoWeeks, "Every two weeks");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PeriodText))]
    private Choice<DayOfWeek> selectedWeekStart = new(DayOfWeek.Monday, nameof(DayOfWeek.Monday));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PeriodText))]
    private string firstDayText = "";

    public bool IsWeekly => SelectedLength.Value == PayPeriodLength.Weekly;
    public bool IsTwoWeeks => SelectedLength.Value == PayPeriodLength.EveryTwoWeeks;

    /// <summary>The rule as the owner would say it: for a weekly period this
    /// week's bounds, for a two-week period the current one. A hint while the
    /// first day is unreadable - the section refuses a save until it is not.</summary>
    public string PeriodText
    {
        get
        {
            var t = Built();
            return t is null
                ? "Type the first day of any pay period, for example 1/5/2026."
                : t.Describe() + ". This pay period: "
                    + TimeClockSettings.Dates(t.PeriodOf(BusinessDate.Today(_s.Clock)))
                    + ". The clock's \"this pay period\" and the hours report (F11 H) use it.";
        }
    }

    [ObservableProperty]
    private ClockPersonRow? selectedPerson;

    public IAsyncRelayCommand MarkUserCommand { get; }
    public IAsyncRelayCommand MarkVendorCommand { get; }
    public IAsyncRelayCommand AddEmployeeCommand { get; }
    public IAsyncRelayCommand NewCodeCommand { get; }
    public IAsyncRelayCommand ToggleCommand { get; }
    public IAsyncRelayCommand RenameCommand { get; }
    public IAsyncRelayCommand PunchesCommand { get; }
    public IRelayCommand ShowCodesCommand { get; }

    [ObservableProperty] public partial bool CodesShown { get; private set; }

    private void ToggleCodes()
    {
        CodesShown = !CodesShown;
        // Showing codes is reported to the time clock for the caller only when they are turned on,
        // not when they are hidden.
        if (CodesShown)
            _s.TimeClock.CodesShown(Who);
        Refresh();
    }

    /// <summary>A lease refresh repeats this click onto whoever holds the
    /// section now - which may not be subject to it. The book
    /// only mutates behind a subject check, so once the subject is gone the
    /// code list must go back to hidden: a refresh is not something anyone
    /// chose to look at a code (Invariant 49).</summary>
    private void HideCodes()
    {
        // A section whose codes are already hidden needs no repaint.
        if (!CodesShown)
            return;
        CodesShown = false;
        Refresh();
    }

    protected override void OnLockedChanged()
    {
        // Losing or gaining the edit lock always hides the codes, so a refresh never leaves them
        // visible for a new holder.
        HideCodes();
        RefreshCommands();
    }

    public TimeClockSectionViewModel(RegisterServices s, StoreSettings loaded,
        IReadOnlyDictionary<string, Guid> versions)
    {
        _s = s;
        _loaded = loaded;
        _versions = versions;
        MarkUserCommand = new AsyncRelayCommand(MarkUserAsync, CanMarkUser);
        MarkVendorCommand = new AsyncRelayCommand(MarkVendorAsync, CanMarkVendor);
        AddEmployeeCommand = new AsyncRelayCommand(AddEmployeeAsync, CanAddEmployee);
        NewCodeCommand = new AsyncRelayCommand(NewCodeAsync, CanNewCode);
        ToggleCommand = new AsyncRelayCommand(ToggleAsync, CanToggle);
        RenameCommand = new AsyncRelayCommand(RenameAsync, CanRename);
        PunchesCommand = new AsyncRelayCommand(PunchesAsync, CanShowPunches);
        ShowCodesCommand = new RelayCommand(ToggleCodes, CanShowCodes);
        Keys = [new("F2", "Mark", MarkUserCommand), new("F3", "Vendor", MarkVendorCommand),
                new("F4", "New", AddEmployeeCommand), new("Sh+N", "Code", NewCodeCommand),
                new("F6", "Off", ToggleCommand), new("F7", "Name", RenameCommand),
                new("F8", "Punches", PunchesCommand), new("F5", "Show codes", ShowCodesCommand)];

        Refresh();
        // The start values come from the shop's time clock settings as loaded. Lengths.First and
        // WeekStarts.First throw if the stored value is not in these lists.
        var settings = loaded.TimeClock;
        SelectedLength = Lengths.First(l => l.Value == settings.Length);
        SelectedWeekStart = WeekStarts.First(d => d.Value == settings.WeekStarts);
        // The invariant short date matches the example format in the hint.
        FirstDayText = settings.FirstDay?.ToString("d", CultureInfo.InvariantCulture) ?? "";
    }

    private bool CanMarkUser() => CanEdit;
    private bool CanMarkVendor() => CanEdit;
    private bool CanAddEmployee() => CanEdit;

    partial void OnSelectedPersonChanged(ClockPersonRow? value)
    {
        RefreshCommands();
    }

    private bool CanNewCode() => CanEdit && SelectedPerson is not null;
    private bool CanToggle() => CanEdit && SelectedPerson is not null;
    /// <summary>
    /// Only time-clock-only employees can be renamed here. Users and vendors take their names from
    /// elsewhere.
    /// </summary>
    private bool CanRename() => CanEdit && SelectedPerson?.Person.Kind == ClockPersonKind.Employee;
    private bool CanShowPunches() => CanEdit && SelectedPerson is not null;
    private bool CanShowCodes() => CanEdit;

    public override string? Validate() =>
        Built() is not null ? null
        : "In Time clock, type the first day of any two-week pay period, for example 1/5/2026.";

    public override string? Moved() => MovedByApply();

    public override void Apply()
    {
        // Nothing is written while the settings cannot be built. Validate reports the reason.
        if (Built() is { } settings)
            SaveStore(_s.Settings, _loaded, _loaded with { TimeClock = settings }, _versions);
    }

    private TimeClockSettings? Built()
    {
        return SelectedLength.Value switch
        {
            PayPeriodLength.Weekly => new TimeClockSettings(PayPeriodLength.Weekly, SelectedWeekStart.Value, _loaded.TimeClock.FirstDay),
            PayPeriodLength.EveryTwoWeeks => DailyCloseViewModel.ParseDay(FirstDayText, BusinessDate.Today(_s.Clock)) is { } day
                ? new TimeClockSettings(PayPeriodLength.EveryTwoWeeks, _loaded.TimeClock.WeekStarts, day)
                : null,
            var other => new TimeClockSettings(other, _loaded.TimeClock.WeekStarts, _loaded.TimeClock.FirstDay),
        };
    }

    /// <summary>The caller writing from this register (Invariant 49). The key
    /// lock asks first; the clock rows also name whoever signed in.</summary>
    private AuthorizationResult Who => Author ?? AuthorizationResult.Allowed(_s.Authorization.CurrentOperator);

    private async Task MarkUserAsync()
    {
        var book = _s.TimeClock.Book();
        // Users already active on the clock are left out; a user who was taken off appears again
        // and can be marked.
        var users = _s.Pins.Users.Where(u => u.Active
            && book.ForUser(u.Id) is not { Active: true }).ToList();
        if (users.Count == 0)
        {
            Message = "Every register user is on the time clock already (users are added in Settings > Security).";
            return;
        }
        var pick = new LookupViewModel("Mark a user for the time clock",
            ("", "User", ""),
            q => users.Where(u => q.Trim().Length == 0 || u.Name.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase))
                      .Select(u => new LookupRow(u.Id, "", u.Name, u.Role == UserRole.Admin ? "admin" : "cashier")))
        { Notice = "Register users from Settings > Security not on the time clock yet. "
                 + "They get a clock code of their own - not their register PIN." };
        // The pick is checked against the list shown, so a value that does not match a listed user
        // ends the flow quietly.
        if (!await _s.Dialogs.ShowAsync(pick) || pick.SelectedValue is not string id
            || users.FirstOrDefault(u => u.Id == id) is not { } user)
            return;
        await CodeAsync("Clock code for " + user.Name,
            user.Name + " types this at the time clock (F4). It is not their register PIN, and opens nothing else.",
            code => _s.TimeClock.MarkUser(user, code, Who), user.Name + " is on the time clock.");
    }

    private async Task MarkVendorAsync()
    {
        var book = _s.TimeClock.Book();
        // Only active vendors with a non-empty id are listed, and those already active on the
        // clock are left out.
        var vendors = _s.Dealers.Search("").Where(d => d.Active && d.Id != Guid.Empty
            && book.ForVendor(d.Id) is not { Active: true }).ToList();
        if (vendors.Count == 0)
        {
            Message = "Every active vendor is on the time clock already.";
            return;
        }
        var pick = new LookupViewModel("Mark a vendor for the time clock",
            ("Code", "Vendor", ""),
            q => vendors.Where(d => q.Trim().Length == 0
                                    || d.Code.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)
                                    || d.Name.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase))
                        .Select(d => new LookupRow(d.Id, d.Code, d.Name, "")))
        { Notice = "Vendors who work their own stand. Their hours are recorded; nothing is credited to their account." };
        if (!await _s.Dialogs.ShowAsync(pick) || pick.SelectedValue is not Guid id
            || vendors.FirstOrDefault(d => d.Id == id) is not { } vendor)
            return;
        await CodeAsync("Clock code for " + vendor.Code + " " + vendor.Name,
            vendor.Name + " types this at the time clock (F4). It opens nothing else.",
            code => _s.TimeClock.MarkVendor(vendor, code, Who), vendor.Code + " " + vendor.Name + " is on the time clock.");
    }

    private async Task AddEmployeeAsync()
    {
        var name = new PromptViewModel("Add a time clock only employee",
            "Their name, as the clock and the hours report should show it:", "",
            t => string.IsNullOrWhiteSpace(t) ? "Type a name."
                : _s.TimeClock.Book().Active.Any(p => string.Equals(p.Name, t.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    ? "Someone on the time clock already has that name." : null);
        if (!await _s.Dialogs.ShowAsync(name))
            return;
        var who = name.Text.Trim();
        await CodeAsync("Clock code for " + who,
            who + " types this at the time clock (F4) - and can do nothing else at the register.",
            code => _s.TimeClock.AddEmployee(who, code, Who), who + " is on the time clock (time clock only).");
    }

    private async Task NewCodeAsync()
    {
        if (SelectedPerson is not { Person: { } person } row)
            return;
        // The version is captured before the code dialog, for the same reason as in ToggleAsync:
        // the save is judged against the row the owner saw.
        var shown = row.Version;
        await CodeAsync("New clock code for " + person.Name,
            person.Name + "'s old clock code stops working.",
            code => _s.TimeClock.NewCode(person.Id, code, Who, shown),
            person.Active ? person.Name + " has a new clock code." : person.Name + " is back on the time clock.");
    }

    private async Task ToggleAsync()
    {
        if (SelectedPerson is not { Person: { } person } row)
            return;
        // The row's version is taken before any dialog opens, so the book can refuse the change if
        // another seat altered this person since the row was painted.
        var shown = row.Version;                    // judged against what is on the screen
        // An inactive person has nothing to take off. Toggling them sends the owner through a new
        // code, which is the only way back on.
        if (!person.Active)                         // a new code is what puts someone on again
        {
            await NewCodeAsync();
            return;
        }
        var sure = new ConfirmViewModel("Take off the time clock",
            "Take " + person.Name + " off the time clock? Their clock code stops working; "
            + "their punches stay, and still count on the hours report.",
            yesLabel: "Take off", noLabel: "No");
        if (await _s.Dialogs.ShowAsync(sure))
        {
            Message = Try(() => _s.TimeClock.TakeOff(person.Id, Who, shown))
                      ?? person.Name + " is off the time clock.";
            Refresh(person.Id);
        }
    }

    private async Task RenameAsync()
    {
        if (SelectedPerson is not { Person: { Kind: ClockPersonKind.Employee } person } row)
            return;
        // The version is captured before the prompt opens; a rename that races another seat's
        // change is refused rather than applied over it.
        var shown = row.Version;
        var name = new PromptViewModel("Rename", "Name:", person.Name,
            t => string.IsNullOrWhiteSpace(t) ? "Type a name." : null);
        if (await _s.Dialogs.ShowAsync(name))
        {
            Message = Try(() => _s.TimeClock.Rename(person.Id, name.Text, Who, shown))
                      ?? "Renamed " + name.Text.Trim() + ".";
            Refresh(person.Id);
        }
    }

    /// <summary>Every code change shows the code once, in this local screen -
    /// the register is on the same machine, and there is no other way for the
    /// person to learn the number.</summary>
    private async Task CodeAsync(string title, string prompt, CodeSaver save, string done)
    {
        ClockPerson? saved = null;
        string? stale = null;
        var tries = new NewPinViewModel(title, prompt,
            code => { try { saved = save(code); } catch (ArgumentException e) { return e.Message.Split(" (Parameter")[0]; } catch (InvalidOperationException e) { return e.Message; }
                return null; }, noun: "clock code");
        // The result counts only when it is true and a save got through; a cancelled dialog leaves
        // the roster as it was.
        var again = await _s.Dialogs.ShowAsync(tries);
        // Another seat changed the book while the code was being chosen: the
        // code is NOT shown (it may have just become invalid), and the subject
        // may be gone from the fresh roster.
        if (stale is not null)
        {
            Refresh();
            Message = stale;
            return;
        }
        if (again && saved is not null)
        {
            Message = done;
            Refresh(saved.Id);
        }
    }

    // ===== Punches ====================================================
    // F8 on a roster row: the person's punches since the previous pay period
    // began (and at least the last 31 days), newest first, in one pickable list
    // that filters as you type.

    /// <summary>Where the punch list starts: 31 days back, or the start of the
    /// previous pay period when that is earlier, so a period boundary never
    /// hides the punches that the hours report still counts.</summary>
    public DateOnly PunchesFrom
    {
        get
        {
            var today = BusinessDate.Today(_s.Clock);
            // The pay period is read from the stored settings, not from the unsaved choices on
            // this screen.
            var seam = _s.Settings.Store.TimeClock.PeriodBefore(today).First;
            // The earlier of the two dates wins. If today is 3/20 and the previous period began
            // 2/24, the list starts 2/24, which is more than 31 days back.
            return seam < today.AddDays(-31) ? seam : today.AddDays(-31);
        }
    }

    public LookupViewModel PunchList(ClockPerson person)
    {
        ArgumentNullException.ThrowIfNull(person);
        var from = PunchesFrom;
        var rows = _s.TimeClock.Book().PunchesOf(person.Id)
            .Where(p => ClockMinutes.DayOf(p.At) >= from)
            .Reverse()
            .Select(p => new LookupRow(p.Line, ClockMinutes.Day(p.At),
                p.Describe(), p.AdminNote() ?? ""))
            .ToList();
        // One-off: what is missing is a new clock in or out, not a correction
        // to an existing line - and it must be visible even with nothing since
        // the seam, or the fix for a missed punch is unfindable.
        var add = new LookupRow("add", "+", "Add a missing punch",
            "a clock in or out they forgot");
        // The add row always comes first, so it is there even when the person has no punches in
        // range.
        LookupRow[] allRows = [add, .. rows];
        return new LookupViewModel("Punches - " + person.Name,
            ("Day", "Punch", "Admin's note"),
            q => allRows.Where(r => q.Trim().Length == 0
                || $"{r.Code} {r.Name} {r.Detail}".Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase)))
        { Notice = rows.Count == 0
            ? "No punches since " + from.ToString("d MMM", CultureInfo.InvariantCulture) + ". "
              + "Enter on the first row adds one."
            : "Since " + from.ToString("d MMM", CultureInfo.InvariantCulture) + ", newest first. "
              + "Enter on a punch corrects or strikes it; the punch typed stays in the log." };
    }

    private async Task PunchesAsync()
    {
        if (SelectedPerson?.Person is not { } person)
            return;
        var list = PunchList(person);
        if (!await _s.Dialogs.ShowAsync(list))
            return;
        if (list.SelectedValue is string tag && tag == "add")
            await AddPunchAsync(person);
        else if (list.SelectedValue is Guid key
            && _s.TimeClock.Book().Effective.FirstOrDefault(p => p.Line == key) is { } punch)
            await CorrectAsync(person, punch);
        // This runs even when the list was cancelled after a change, so the totals always match
        // the book.
        Refresh(person.Id);       // a changed punch changes the totals on the roster
    }

    /// <summary>A punch that was never made: leaving at lunch
    /// without clocking out, so the shift ran for hours and the system blocks
    /// the clock-in the person now needs. The owner says what happened; the
    /// admin note keeps why the punch is here, exactly as a correction does.</summary>
    private async Task AddPunchAsync(ClockPerson person)
    {
        if (await DirectionAsync("Add a punch for " + person.Name, null) is not { } direction)
            return;
        if (await WhenAsync("Add a punch for " + person.Name, BusinessDate.Today(_s.Clock), null)
            is not { } at)
            return;
        if (await ReasonAsync("Add a punch for " + person.Name) is not { } reason)
            return;
        Message = Try(() => _s.TimeClock.AddPunch(person.Id, direction, at, reason, Who))
                  ?? "Clock " + (direction == PunchDirection.In ? "in" : "out") + " "
                     + ClockMinutes.Day(at) + " " + ClockMinutes.Time(at) + " added for " + person.Name + ".";
    }

    private async Task CorrectAsync(ClockPerson person, EffectivePunch punch)
    {
        var title = "Correct " + person.Name + "'s punch";
        var what = new LookupViewModel($"{person.Name}: {punch.Describe()} on {ClockMinutes.Day(punch.At)}",
            ("", "What to do", ""),
            _ => new LookupRow[] {
                new("change", "1", "Correct it - its time, or in for out", ""),
                new("strike", "2", "Strike it - typed by mistake; it no longer counts", "") });
        if (!await _s.Dialogs.ShowAsync(what))
            return;
        // Anything other than strike means change. The change path asks direction, time and reason
        // in turn, and cancelling any one of them drops the whole correction.
        if (what.SelectedValue is string tag && tag == "strike")
        {
            if (await ReasonAsync("Strike " + person.Name + "'s punch") is { } why)
                Message = Try(() => _s.TimeClock.StrikePunch(punch.Line, why, Who))
                          ?? "Struck: " + punch.Describe() + " on " + ClockMinutes.Day(punch.At) + ".";
            return;
        }
        if (await DirectionAsync(title, punch.Direction) is { } direction
            && await WhenAsync(title, ClockMinutes.DayOf(punch.At), punch.At) is { } at
            && await ReasonAsync(title) is { } reason)
            Message = Try(() => _s.TimeClock.ChangePunch(punch.Line, direction, at, reason, Who))
                      ?? "Corrected to " + (direction == PunchDirection.In ? "in" : "out") + " "
                         + ClockMinutes.Day(at) + " " + ClockMinutes.Time(at)
                         + "; the punch typed stays in the log.";
    }

    private async Task<PunchDirection?> DirectionAsync(string title, PunchDirection? now)
    {
        var pick = new LookupViewModel(title, ("", "In or out", ""),
            _ => now == PunchDirection.Out
                ? new LookupRow[] { new(PunchDirection.Out, "O", "Clock out", ""), new(PunchDirection.In, "I", "Clock in", "") }
                : new LookupRow[] { new(PunchDirection.In, "I", "Clock in", ""), new(PunchDirection.Out, "O", "Clock out", "") });
        return await _s.Dialogs.ShowAsync(pick) && pick.SelectedValue is PunchDirection d ? d : null;
    }

    private async Task<DateTimeOffset?> WhenAsync(string title, DateOnly day, DateTimeOffset? was)
    {
        var today = BusinessDate.Today(_s.Clock);
        var dayPrompt = new PromptViewModel(title,
            "The day (for example 10/19 or 2026-10-19):", day.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            t => DailyCloseViewModel.CheckDay(t, today));
        DateOnly chosen;
        if (!await _s.Dialogs.ShowAsync(dayPrompt) || DailyCloseViewModel.ParseDay(dayPrompt.Text, today) is not { } typed)
            return null;
        chosen = typed;
        // Zone may be null. ClockMinutes.At decides what null means.
        var now = _s.Clock.Now;
        var timePrompt = new PromptViewModel(title,
            "The time on the register's clock (for example 5:00 PM, 5pm or 17:00):",
            was is { } w ? ClockMinutes.Time(w) : "",
            t => ParseTime(t) is { } at
                ? ClockMinutes.At(chosen, at, Zone) > now ? "That time has not come yet." : null
                : "Type a time, for example 5:00 PM or 17:00.");
        return await _s.Dialogs.ShowAsync(timePrompt) && ParseTime(timePrompt.Text) is { } clock
            ? ClockMinutes.At(chosen, clock, Zone) : null;
    }

    private async Task<string?> ReasonAsync(string title)
    {
        var why = new PromptViewModel(title, "Why (kept with the punch, and shown on the hours report):", "",
            TimeClockDesk.ReasonProblem);
        return await _s.Dialogs.ShowAsync(why) ? why.Text.Trim() : null;
    }

    /// <summary>Takes what the owner typed: 5:00 PM, 5pm, 5:00pm, 5 pm, 1700
    /// all mean the same time. Null for anything else, which the
    /// prompt then refuses.</summary>
    public static TimeOnly? ParseTime(string? text)
    {
        // Dots and spaces are removed and the text is upper-cased, so "5 p.m.", "5pm" and "5:00
        // PM" all become "5PM" or "5:00PM". A lone trailing A or P becomes AM or PM.
        var t = (text ?? "").Trim().ToUpperInvariant().Replace(".", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal);
        if (t.EndsWith('A') || t.EndsWith('P'))
            t += "M";
        // The 12-hour shapes take a suffix and the 24-hour shapes do not. "1700" only matches
        // HHmm; "5" alone matches nothing and gives null.
        string[] shapes = ["h:mmtt", "htt", "hh:mmtt", "hhtt", "H:mm", "HH:mm", "HHmm"];
        return TimeOnly.TryParseExact(t, shapes, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null;
    }

    public void Refresh(Guid? select = null)
    {
        // The roster is the sign-in book's persisted heads JOINED with the
        // versions in the view. Another seat's F4 or rename lands
        // in the view before this seat's next paint, so the users added here
        // and the rows selected below both come from what is actually there.
        var keep = select ?? SelectedPerson?.Person.Id;
        var loaded = _s.TimeClock.Loaded();
        var book = loaded.Book;
        var versions = loaded.Versions;

        People.Clear();
        // False sorts before true, so people on the clock come first, then those taken off, each
        // in name order.
        foreach (var p in book.People.OrderBy(p => !p.Active).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var shift = book.OpenShift(p.Id);
            var state = p.Active
                ? "on the clock" + (shift?.In is { } right ? " - clocked in since " + ClockMinutes.Day(right.At) + " " + ClockMinutes.Time(right.At) : "")
                : "taken off the clock";
            // The count says this person absorbed another record; only the fact is shown.
            if (book.FoldedInto(p.Id) > 0)
                state += " - marked on both registers: one code kept, the newer";
            if (p.Active && book.Active.Any(o => o.Id != p.Id && string.Equals(o.Name, p.Name, StringComparison.CurrentCultureIgnoreCase)))
                state += " - the same name as another on the clock";   // rows are told apart by their kind
            // The code numbers live in the local cache, so they can be
            // shown again on this machine. The owner asks first: a back-room
            // screen should not be readable to whoever is watching.
            var code = CodesShown ? _s.TimeClock.CodeOf(p) : null;
            // Hidden codes are masked the same way for everyone, so the mask does not show whether
            // a code is kept.
            var cell = CodesShown ? (code is null ? "code not kept here - Alt+N gives a new one" : "code " + code)
                       : "code ****";
            // A person with no version in the view gets a null version. Changes then carry null as
            // the shown version.
            People.Add(new ClockPersonRow(p, state, cell) { Version = versions.TryGetValue(p.Id, out var v) ? v : null });
        }
        var still = book.ClockedIn;
        ClockedInText = still.Count == 0 ? "Clocked in now: nobody."
            : "Clocked in now: " + string.Join(", ", still.Select(x => x.Person.Name
                + " (since " + ClockMinutes.Time(x.Shift.In!.At) + ")")) + ".";

        // If the kept person is gone from the roster, the first row is selected; if the roster is
        // empty, nothing is.
        SelectedPerson = People.FirstOrDefault(r => r.Person.Id == keep) ?? People.FirstOrDefault();
        RefreshCommands();
    }

    /// <summary>Re-evaluates every key's command, so the key bar follows the
    /// edit lock and the selected row.</summary>
    private void RefreshCommands()
    {
        foreach (var key in Keys)
            key.Command.NotifyCanExecuteChanged();
    }

    private static string? Try(Action change)
    {
        try { change(); return null; }
        catch (ArgumentException e) { return e.Message.Split(" (Parameter")[0]; }
        catch (InvalidOperationException e) { return e.Message; }
    }
}
