/*
 * Builds the whole-store End of Day page for one chosen day and lets the user take or reopen that
 * day's close. Refresh does the work behind the page. It reads the day locks, sales, drawer
 * counts, Z reports, registers and money books, then derives the store status, items that arrived
 * late, the store and per-register closes and the drawer cash. From these it builds the figures,
 * headline and rendered report, then re-evaluates the rail actions. TakeAsync and ReopenAsync each
 * run a chain of dialogs, record through Services.EndOfDays and refresh. Changing Day or ListSales
 * also triggers Refresh, so the page always reflects the stored state.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Setup;
using JalmeTia.Core.Security;

namespace JalmeTia.ViewModels.Reports;

/// <summary>
/// End of Day for a whole store. Lists the day's registers, drawer counts and sales from every register and totals what
/// reached the drawers; takes one <see cref="EndOfDayTaken"/>, which closes the whole day once every register's Z report is in.
/// A day End of Day has locked can be reopened by an admin, with a reason.
/// </summary>
public sealed partial class EndOfDayViewModel : PrintedReportViewModel
{
    /// <summary>The title of the dialogs taking End of Day shows.</summary>
    const string TakeTitle = "Take End of Day (F10)";

    /// <summary>The title of the dialogs reopening a day shows.</summary>
    const string ReopenTitle = "Reopen the day (F8)";

    /// <summary>What the read-only report says about End of Day.</summary>
    const string NoEodHere = "End of Day prints as before; it is not taken here.";

    /// <summary>
    /// Today is worked out once, here, and stays fixed while the page is open. The Today and
    /// Yesterday actions and the F10 limit (Day &lt;= Today) are all measured from it.
    /// </summary>
    public EndOfDayViewModel(RegisterServices services, DateOnly? day = null) : base(services)
    {
        Today = BusinessDate.Today(services.Clock);
        // The backing field is set directly, so the Day setter does not refresh before Today is
        // known. The single Refresh call that follows fills Status before any action reads it.
        _day = day ?? Today;
        Refresh();
    }

    /// <summary>The company's End of Day locks, as last read.</summary>
    public DayLocks Locks { get; private set; } = DayLocks.None;

    /// <summary>What arrived after the day closed, and what came in from a closed day.</summary>
    public ArrivedLate Late { get; private set; } = new ArrivedLate(default, [], [], [], []);

    /// <summary>Today, in the store's timezone - the day the "Today" action shows.</summary>
    public DateOnly Today { get; }

    /// <summary>
    /// The day the page shows and the day that F10 and F8 act on.
    /// </summary>
    public DateOnly Day
    {
        get => _day;
        // SetProperty returns false when the value is unchanged, so picking the same day again
        // does not re-read the stores.
        set { if (SetProperty(ref _day, value)) Refresh(); }
    }
    DateOnly _day;

    /// <summary>Whether the page lists every sale of the day.</summary>
    [ObservableProperty]
    public partial bool ListSales { get; set; }

    /// <summary>The day, counted from every register.</summary>
    [ObservableProperty]
    public partial EndOfDayStatus Status { get; private set; }

    /// <summary>The End of Day standing on the day, if one was taken.</summary>
    public EndOfDayTaken? Taken => Locks.Standing(Day).FirstOrDefault();

    /// <summary>Whether End of Day has locked the day.</summary>
    public bool Locked => Locks.IsLocked(Day);

    public override string Title => "End of Day (whole store)";

    /// <summary>
    /// The text the page shows about End of Day when it is read-only.
    /// </summary>
    protected override string ReadOnlyThen => NoEodHere;

    /// <summary>
    /// Every can-execute predicate reads state that Refresh updates: Locks, Status, Taken and Day.
    /// Refresh ends with RefreshActions so the buttons follow the latest read. Reopen needs a
    /// locked day. Take needs a day no later than Today, something to close, and no close already
    /// standing.
    /// </summary>
    protected override IEnumerable<RailAction> ChoiceActions() =>
    [
        new RailAction("F2", "Today", new RelayCommand(() => Day = Today, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Shows today's End of Day.",
        },
        new RailAction("F3", "Yesterday", new RelayCommand(() => Day = Today.AddDays(-1), () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Shows yesterday's End of Day.",
        },
        new RailAction("F4", "Other day", new AsyncRelayCommand(PickDayAsync, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Asks for a date and shows that day's End of Day.",
        },
        new RailAction("F7", "List sales", new RelayCommand(() => ListSales = !ListSales, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Adds (or takes off) a list of every sale of the day, every register.",
        },
        new RailAction("F8", "Reopen day", new AsyncRelayCommand(ReopenAsync, () => !IsPrinting && !Removed && Locks.IsLocked(Day)), RailTone.Caution, true, null)
        {
            Help = "Reopens a day End of Day has locked, for a real mistake - with the admin PIN and a reason, kept in the activity log. Changes count on the day again until End of Day is taken again (F10), which prints a page that replaces the earlier one.",
        },
        new RailAction("F10", "Take End of Day", new AsyncRelayCommand(TakeAsync, () => !IsPrinting && !Removed && Day <= Today && Status is { NothingToClose: false } && Taken is null), RailTone.Caution, true, null)
        {
            Help = "Closes the whole store for the day shown, in your name, and prints it - once every register's Z report is in; until then it says whose are missing. A day no register sold on that holds only what was rung after an earlier day's close has no Z report to wait for. Once per day, unless an admin reopens it (F8). With the company's End of Day lock on (Settings > Features) it locks the day: anything dated it afterwards counts on the next open day, and says so.",
        },
    ];

    /// <summary>
    /// Takes End of Day for the day shown in the name of whoever is signed in - asked for when nobody is - once
    /// every register's Z report is in (<see cref="TakeProblem"/>), then prints it. With the company's lock on
    /// (Settings > Features) it locks the day; after a reopen it replaces the close taken before.
    /// </summary>
    public async Task TakeAsync()
    {
        // When the station may not start new work, nothing is asked or recorded. RefreshActions
        // lets the buttons reflect that standing.
        if (Services.Standing.ForNewWork is { } cause)
        {
            await Services.Dialogs.ShowAsync(new MessageViewModel(TakeTitle, cause.Describe(null) + " End of Day is not taken here."));
            RefreshActions();
            return;
        }

        // Judged on what is stored now: another register may have sent a Z report or taken the day meanwhile.
        Refresh();
        // AsCashier gives null when nobody is signed in as a cashier, and only then is the name
        // prompted for.
        var person = Services.Authorization.CurrentOperator.AsCashier();
        var name = person?.Name;
        if (person is null)
        {
            // The prompt checks each entered text with TakeProblem, so the dialog will not accept
            // a name that the current status refuses.
            var who = new PromptViewModel(TakeTitle, "Who is closing the store?", string.Empty, TakeProblem);
            if (!await Services.Dialogs.ShowAsync(who))
                return;
            name = who.Text.Trim();
        }

        // Checked again with the final name, because a signed-in person skips the prompt.
        if (TakeProblem(name ?? string.Empty) is { } problem)
        {
            await Services.Dialogs.ShowAsync(new MessageViewModel(TakeTitle, problem));
            return;
        }

        // The company lock setting is read at the moment of taking and stored on the record
        // through Locks = locks, so this close keeps it even if the setting later changes.
        var locks = Services.Settings.Store.DayClose.LockClosedDays;
        var confirm = new ConfirmViewModel(
            TakeTitle,
            string.Create(CultureInfo.InvariantCulture, $"Take End of Day for the whole store, {Day:ddd d MMM yyyy}, in {name}'s name?")
                + (locks ? " It locks the day: anything dated it afterwards counts on the next open day. Only an admin can reopen it (F8)." : string.Empty),
            "Take End of Day", false, "No", null, null);
        if (!await Services.Dialogs.ShowAsync(confirm))
            return;

        // Replaces takes the Id of the last close already recorded for the day, which exists after
        // a reopen, so the new close supersedes it. With no earlier close it is null. The name is
        // the signed-in cashier's, or the trimmed prompt text.
        var taken = new EndOfDayTaken(Guid.CreateVersion7(), Day, person?.Id, name!,
            Services.Settings.Station.RegisterNumber, Services.Settings.Station.StationName, Services.Clock.Now)
        {
            Locks = locks,
            Replaces = Locks.ClosesOf(Day).LastOrDefault()?.Id,
        };
        try
        {
            // Record is the only step that stores the close. Everything before it only asks and
            // checks, so cancelling any earlier dialog leaves nothing behind.
            Services.EndOfDays.Record(taken);
        }
        catch (RegisterRetiredException retired)
        {
            await Services.Dialogs.ShowAsync(new MessageViewModel(TakeTitle, retired.Cause.Describe(null) + " End of Day is not taken here."));
            RefreshActions();
            return;
        }
        catch (ArgumentException)
        {
            // Another register took the day first: the page shows its close.
            Refresh();
            return;
        }

        // Logging, refreshing and printing run only after Record succeeded. Refresh comes before
        // printing so the printed page already shows the new close and any lock.
        Services.Log.Write("Sale", "took " + taken.Describe() + (locks ? "; the day is locked" : string.Empty), null);
        Refresh();
        await PrintCommand.ExecuteAsync(null);
    }

    /// <summary>Reopens a day End of Day has locked: a reason, the admin's authorization and a confirmation, then logged.</summary>
    public async Task ReopenAsync()
    {
        if (Services.Standing.ForNewWork is { } cause)
        {
            await Services.Dialogs.ShowAsync(new MessageViewModel(ReopenTitle, cause.Describe(null) + " The day is not reopened here."));
            RefreshActions();
            return;
        }

        // The status is re-read so the reopen check sees locks that another register may have
        // changed since the page was drawn.
        Refresh();
        // Checking the day against the locks before asking for a reason means no one types a
        // reason or enters a PIN for a day that cannot be reopened.
        if (EndOfDayReopened.Problem(Day, Locks, "---") is { } problem)
        {
            await Services.Dialogs.ShowAsync(new MessageViewModel(ReopenTitle, problem));
            return;
        }

        // ReopenProblem checks each reason against the day's locks and against CardNumberFilter,
        // so a reason the filter refuses is never recorded.
        var prompt = new PromptViewModel(
            ReopenTitle,
            string.Create(CultureInfo.InvariantCulture, $"Why reopen {Day:ddd d MMM yyyy}? Its End of Day may already be with accounting."),
            string.Empty,
            ReopenProblem,
            null, true, null, null);
        if (!await Services.Dialogs.ShowAsync(prompt))
            return;
        // The reason is stored trimmed. The same text is logged in both the activity log and the
        // security log below.
        var reason = prompt.Text.Trim();

        // Authorization is asked only after the reason is given. If it is refused the method
        // simply returns, without a message and without changing anything.
        var authorization = await Services.Authorization.RequireAsync(
            Permission.ReopenDay,
            string.Create(CultureInfo.InvariantCulture, $"Reopen {Day:ddd d MMM yyyy}, closed by End of Day"));
        if (!authorization.Granted)
            return;

        var confirm = new ConfirmViewModel(
            ReopenTitle,
            string.Create(CultureInfo.InvariantCulture, $"Reopen {Day:ddd d MMM yyyy}? Changes dated it count on it again until End of Day is taken again (F10), which prints a page that replaces the earlier one."),
            "Reopen the day", true, "No", null, null);
        if (!await Services.Dialogs.ShowAsync(confirm))
            return;

        // The reopen is recorded in the name of whoever authorized it, which may not be the
        // signed-in person. Its Id is null when that operator is not a cashier.
        var reopened = new EndOfDayReopened(
            Guid.CreateVersion7(),
            Day,
            authorization.Operator.AsCashier()?.Id,
            authorization.Operator.Name,
            reason,
            Services.Settings.Station.RegisterNumber,
            Services.Settings.Station.StationName,
            Services.Clock.Now)
        {
            AdminPinEntered = authorization.AdminPinEntered,
        };

        try
        {
            // Reopen is the only call that changes the stored locks in this method. The catches
            // below handle the ways it can refuse.
            Services.EndOfDays.Reopen(reopened);
        }
        catch (RegisterRetiredException retired)
        {
            await Services.Dialogs.ShowAsync(new MessageViewModel(ReopenTitle, retired.Cause.Describe(null) + " The day is not reopened here."));
            RefreshActions();
            return;
        }
        catch (RegisterBehindException behind)
        {
            // A refusal because the register is behind is written to the activity log and shown to
            // the user. Nothing else changes.
            Services.Log.Write("Sale", $"End of Day for {Day:yyyy-MM-dd} not reopened - {behind.Message}", false);
            await Services.Dialogs.ShowAsync(new MessageViewModel(ReopenTitle, behind.Message + " The day is not reopened."));
            RefreshActions();
            return;
        }
        catch (ArgumentException) when (!Services.EndOfDays.Locks().IsLocked(Day))
        {
            // This point is reached only when the exception filter found the day already unlocked
            // in the stores, for example because another register reopened it meanwhile. The page
            // is refreshed to show that. Any other ArgumentException propagates.
            Refresh();
            return;
        }

        Services.Log.Write("Sale", "reopened the day: " + reopened.Describe(), null);
        // A reopen goes to the security log as well as the activity log, and notes when the admin
        // PIN was used.
        Services.SecurityLog.Record(new SecurityEvent(
            Services.Clock.Now,
            Services.Settings.Station.StationName,
            "Day reopened after End of Day: " + reopened.Describe() + (authorization.AdminPinEntered ? " (admin PIN)" : string.Empty)));
        Refresh();
    }

    async Task PickDayAsync()
    {
        // The prompt starts with the day shown, written as M/d/yyyy. CheckDay validates the text
        // against Today, and ParseDay gives null for text it cannot read, in which case Day stays
        // unchanged. Setting Day triggers Refresh.
        var prompt = new PromptViewModel(
            "End of Day for another day",
            "Day (for example 9/21 or 2026-09-21)",
            Day.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            text => DailyCloseViewModel.CheckDay(text, Today),
            null, true, null, null);
        if (await Services.Dialogs.ShowAsync(prompt) && DailyCloseViewModel.ParseDay(prompt.Text, Today) is { } day)
            Day = day;
    }

    void Refresh()
    {
        // Locks are read first because Status, Late, Taken and every later branch depend on them.
        Locks = Services.EndOfDays.Locks();
        var sales = Services.Sales.Completed;
        var drawerCounts = Services.DrawerCounts.All();
        var zReports = Services.ZReports.All();
        var registers = Services.Registers.Current();
        // Status is first counted from sales, counts and Z reports alone. Once the late items and
        // moved money are known, Counting refines it with them.
        Status = EndOfDayStatus.AsCounted(
            Day, sales, drawerCounts, zReports, Locks, registers.IsRetired,
            registers.InUse.Select(r => new IdleRegister(r.Station, registers.Label(r.Station))));
        var countsOnPage = EndOfDayStatus.CountsOnPage(Day, drawerCounts, Locks);

        var voids = Services.Sales.Voided.Select(v => v.Entry).ToList();
        var payments = Services.DealerBook.PaymentsTaken();
        var layaways = Services.LayawayBook.PaymentsTaken();
        var credit = Services.StoredValueBook.Adjustments();
        var moved = MovedMoney.Of(payments, layaways, voids, credit);
        // Late splits the day's items into those that arrived after the day closed (out) and those
        // dated an already closed day that count here (in). The figures and headline below use
        // both.
        Late = ArrivedLate.For(Day, sales, Services.Corrections.All(), zReports, Locks, moved, drawerCounts);
        Status = Status.Counting(Late, moved);

        // The store-wide close, with no register name and register 0, supplies the Sales, Taken
        // and tender figures and the difference.
        var close = DailyClose.For(sales, voids, Day, null, payments, layaways, credit, 0, null, null);
        // One close per register, keyed by register number. It covers registers in the status,
        // registers that rang sales dated this day on another day, and registers that took dealer
        // or layaway payments dated this day. DistinctBy keeps the first pair, so when register 3
        // appears both in the status and in payments, the status's station name is kept. The
        // current register name is preferred over the stored one.
        var closes = Status.Registers.Select(r => (r.Register, r.StationName))
            .Concat(sales.Where(s => s.Day == Day && s.RungOn != Day).Select(s => (s.Number.Register, s.StationName)))
            .Concat(payments.Where(p => p.Day == Day && p.Register > 0).Select(p => (p.Register, p.StationName)))
            .Concat(layaways.Where(p => p.Day == Day && p.Register > 0).Select(p => (p.Register, p.StationName)))
            .DistinctBy(r => r.Register)
            .ToDictionary(
                r => r.Register,
                r => DailyClose.For(sales, voids, Day, RegisterNow.NameOf(Services, r.Register) ?? r.StationName, payments, layaways, credit, r.Register, null, false));

        var drawerOf = RegisterNow.DrawerOf(Services, Day);
        // Station names are matched ignoring case. TryAdd keeps the first register number found
        // for a name.
        var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var register in Status.Registers)
            numbers.TryAdd(register.StationName, register.Register);

        // Drawer cash is built from two sets of cash moves. The first covers sales that were dated
        // this day or rung on another day. The second covers sales rung on this day but dated
        // another, with no voids or credit. Both sets use only payments without a CountsOn day.
        var cash = EndOfDayStatus.DrawerCash(
            Day,
            DailyClose.For(sales.Where(s => s.RungOn != Day || s.Day == Day), voids, Day, null,
                payments.Where(p => p.CountsOn is null), layaways.Where(p => p.CountsOn is null), credit, 0, null, null).CashMoves,
            DailyClose.For(sales.Where(s => s.RungOn == Day && s.Day != Day), [], Day, null,
                payments.Where(p => p.CountsOn is null), layaways.Where(p => p.CountsOn is null), null, 0, null, null).CashMoves,
            countsOnPage,
            drawerOf);
        // A drawer whose station name is not among the day's registers gets a null number from
        // this lookup.
        var drawers = CashDrawer.Every(
            Day, cash, countsOnPage,
            name => numbers.TryGetValue(name, out var number) ? number : null,
            number => RegisterNow.NameOf(Services, number),
            drawerOf);
        var totals = new DrawerTotals(drawers);
        var taken = Taken;

        // A positive difference gets a leading "+". For example, a difference of 5 shows as "+",
        // then the formatted 5, then the verdict. With no difference known the figure is "-".
        var overShort = totals.OverShort is { } difference
            ? (difference > 0 ? "+" : string.Empty) + Money.Format(difference) + " " + CashDrawer.Verdict(difference)
            : "-";

        string endOfDay;
        if (taken is null)
        {
            var reopened = Locks.ReopensOf(Day).LastOrDefault();
            // With no close standing, the latest reopen is described if there is one. Otherwise
            // the text depends on status: a ready day shows "not taken", with the F10 hint unless
            // the register is removed. A day that is not ready shows "nothing to close" or "waits
            // for the Z reports".
            endOfDay = reopened is null
                ? Status.Ready ? Removed ? "not taken" : "not taken (F10 takes it)" : Status.NothingToClose ? "nothing to close" : "waits for the Z reports"
                : $"reopened by {reopened.Name}: {reopened.Reason} (F10 takes it again)";
        }
        else
        {
            // The close time is shown in local time, for example "taken by" a name followed by ",
            // 4:05 PM", with the lock noted when it holds.
            endOfDay = "taken by " + taken.Name + ", "
                + taken.TakenAt.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture)
                + (Locks.IsLocked(Day) ? " - the day is LOCKED" : string.Empty);
        }

        var figures = new List<ReportFigure>
        {
            new("Registers", Status.RegisterCount.ToString(CultureInfo.InvariantCulture), false, "", FigureTone.Plain),
            new("Sold or counted a drawer", Status.Registers.Count.ToString(CultureInfo.InvariantCulture), false, "", FigureTone.Plain),
            new("Z reports missing", Status.Missing.Count.ToString(CultureInfo.InvariantCulture), Status.Missing.Count > 0, "", FigureTone.Plain),
            new("Sales", close.SaleCount.ToString(CultureInfo.InvariantCulture), false, "", FigureTone.Plain),
            new("Taken", Money.Format(close.Taken), true, "", FigureTone.Plain),
            new("Cash", Money.Format(close.Cash), false, "", FigureTone.Plain),
            new("Checks", Money.Format(close.Check), false, "", FigureTone.Plain),
            new("Cards", Money.Format(close.Card), false, "", FigureTone.Plain),
            new("Tendered", Money.Format(close.Tendered), false, "", FigureTone.Plain),
            new("Drawers over / short", overShort, false, "", FigureTone.Plain),
            new("End of Day", endOfDay, true, "", FigureTone.Plain),
        };

        // Items that arrived after the close are counted together across sales, corrections and
        // money, and the figure is added only when there is at least one.
        var lateOut = Late.SalesOut.Count + Late.CorrectionsOut.Count + Late.MoneyOut.Count;
        if (lateOut > 0)
            figures.Add(new ReportFigure("Arrived after the close", lateOut.ToString(CultureInfo.InvariantCulture), false,
                "not in this day's figures - counted on the next open day, listed on the page", FigureTone.Plain));

        var lateIn = Late.SalesIn.Count + Late.CorrectionsIn.Count + Late.MoneyIn.Count;
        if (lateIn > 0)
            figures.Add(new ReportFigure("From a closed day", lateIn.ToString(CultureInfo.InvariantCulture), false,
                "dated a day already closed when they arrived - counted here, listed on the page", FigureTone.Plain));

        // Card fees are placed just after "Cards", which is always in the list, so the index found
        // is valid.
        if (close.CardFees != 0)
            figures.Insert(figures.FindIndex(figure => figure.Label == "Cards") + 1,
                new ReportFigure(close.CardFeeName, Money.Format(close.CardFees), false, "on top of the cards: the shop's, not a vendor's", FigureTone.Plain));

        // Cash discounts are shown as a negative amount just before "Taken", and appear if any
        // were given or given back.
        if (close.CashDiscounts != 0 || close.CashDiscountsGivenBack != 0)
            figures.Insert(figures.FindIndex(figure => figure.Label == "Taken"),
                new ReportFigure(close.CashDiscountName, Money.Format(-close.CashDiscounts), false, DailyCloseReport.CashDiscountWho(close), FigureTone.Plain));

        if (close.Difference != 0)
            figures.Add(new ReportFigure("DIFFERENCE", Money.Format(close.Difference), true, "", FigureTone.Plain));

        // The heading says Today or Yesterday when it can, and otherwise the weekday name.
        var when = Day == Today ? "Today"
            : Day == Today.AddDays(-1) ? "Yesterday"
            : Day.ToString("dddd", CultureInfo.InvariantCulture);
        // The order of the checks decides the wording. Nothing to close comes first, then missing
        // Z reports, then a standing close, then a day that holds only items counted on it, and
        // otherwise every Z report is in.
        var state = Status.NothingToClose ? "nothing sold and no drawer counted - nothing to close."
            : Status.Missing.Count > 0 ? "still to take - " + string.Join("; ", Status.Missing.Select(m => m.Describe())) + "."
            : taken is not null ? "closed - " + taken.Describe() + "."
            : Status.OnlyCounted ? OnlyCountedWords(Status.CountedWithoutZ, lateIn, Removed)
            : "every register's Z report is in.";
        var headline = when + " (" + Day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) + "), the whole store: " + state
            + (Locks.IsLocked(Day) ? " The day is locked: nothing more counts on it (F8 reopens it, admin PIN)." : string.Empty);

        // Status, store and per-register closes, drawers, locks and late items all go into the
        // rendered report, along with the figures and headline.
        Show(
            EndOfDayReport.Render(Status, close, closes, drawers, taken, Services.Settings.Store.StoreName, Services.Clock.Now,
                Services.Settings.Station.StationName, ListSales, Locks, Late),
            figures, headline, "", null);
        // Runs last so every button's can-execute sees the values just read.
        RefreshActions();
    }

    /// <summary>What a day holds when nothing was sold and no drawer counted on it, but items count on it anyway.</summary>
    public static string OnlyCountedWords(int counted, int fromClosed, bool removed)
    {
        // For example, counted 3 and fromClosed 1 gives "3 items count on it (1 from an earlier
        // day already closed)". Counted 1 and fromClosed 1 gives "1 item from an earlier day
        // already closed counts on it". A removed register gets no F10 hint.
        var items = counted == 1 ? "1 item" : counted.ToString(CultureInfo.InvariantCulture) + " items";
        var verb = counted == 1 ? "counts" : "count";
        var what = fromClosed == counted
            ? items + " from an earlier day already closed " + verb + " on it"
            : fromClosed > 0
                ? $"{items} {verb} on it ({fromClosed.ToString(CultureInfo.InvariantCulture)} from an earlier day already closed)"
                : items + " " + verb + " on it";
        return "nothing sold and no drawer counted on the day itself, but " + what + " - no Z report to wait for" + (removed ? "." : "; F10 closes it.");
    }

    /// <summary>
    /// Turning the sales list on or off re-reads and re-renders the whole page.
    /// </summary>
    partial void OnListSalesChanged(bool value) => Refresh();

    /// <summary>Why End of Day cannot be taken with <paramref name="text"/>, or null.</summary>
    string TakeProblem(string text)
        => Status.TakeProblem(Today, Services.EndOfDays.All(), text, Locks);

    /// <summary>Why the day cannot be reopened for the reason <paramref name="text"/>, or null.</summary>
    string? ReopenProblem(string text)
        => EndOfDayReopened.Problem(Day, Locks, text) ?? CardNumberFilter.RefusalFor(text);
}
