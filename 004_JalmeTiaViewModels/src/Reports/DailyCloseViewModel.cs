using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.Devices.Payments;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Reports;

/// <summary>
/// The daily close: every sale of the store for the day, how it was paid, and whether the drawer agrees
/// with it. Any day back can be shown, and the totals are worked out on demand.
///
/// Two kinds of close print. X reports can be printed as many times as wanted from the same sales.
/// Z reports are taken once, in the cashier's name, and then the day's sales on that register can no
/// longer be corrected or edited.
/// </summary>
public sealed partial class DailyCloseViewModel : PrintedReportViewModel
{
	/// <summary>The day's close prints as before, as an X report; no Z report is taken here.</summary>
	private const string NoZHere = "The day's close prints as before, as an X report; no Z report is taken here.";

	/// <summary>
	/// Whether the close is of every register that sold that day, or only of this one (the default).
	/// </summary>
	[ObservableProperty]
	public partial bool EveryRegister { get; set; }

	/// <summary>
	/// The day's sales, each with how it was paid, after the day's totals. Off, the day prints as always.
	/// </summary>
	[ObservableProperty]
	public partial bool ListSales { get; set; }

	/// <summary>The width the printed lines are wrapped at.</summary>
	public const int PrintedWidth = 90;
	/// <summary>The title of the dialog that shows the card terminal's batch figures beside the register's.</summary>
	public const string CardBatchTitle = "Card batch (Z report)";

	/// <summary>The activity entry's prefix when a Z report closed the card batch - <see cref="LastCloseToday"/> reads it.</summary>
	public const string ClosedAtZ = "card batch close after the Z report: ";

	/// <summary>
	/// The card batch figures printed as the report's last lines, for the day they were taken on.
	/// </summary>
	private (DateOnly Day, IReadOnlyList<string> Lines)? _cardBatchPrinted;

	/// <summary>The Z report being taken while its card summary is asked for; null otherwise.</summary>
	private ZReportTaken? _takingZ;

	/// <summary>The amount negated for printing; zero stays plain zero.</summary>
	private static string Minus(decimal amount) => Money.Format(amount == 0 ? 0 : -amount);

	public DailyCloseViewModel(RegisterServices services)
		: base(services)
	{
		Today = BusinessDate.Today(services.Clock);
		_day = Today;
		Refresh();
	}

	public override string Title => "Daily close (X / Z report)";

	protected override bool ShopWide => EveryRegister;

	protected override string ReadOnlyThen => NoZHere;

	public DateOnly Today { get; }

	private DateOnly _day;
	/// <summary>Any day on the register - so closing at night is still today's close.</summary>
	public DateOnly Day
	{
		get => _day;
		set { if (SetProperty(ref _day, value)) Refresh(); }
	}

	private DailyClose totals = null!;
	public DailyClose Totals { get => totals; private set => SetProperty(ref totals, value); }

	private IReadOnlyList<CashMove> _dayMoves = [];

	private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

	partial void OnEveryRegisterChanged(bool value) => Refresh();

	partial void OnListSalesChanged(bool value) => Refresh();

	/// <summary>End of Day for the whole store, for the day shown.</summary>
	public async Task EndOfDayAsync()
	{
		await Services.Dialogs.ShowAsync(new EndOfDayViewModel(Services, Day));
		Refresh();
	}

	/// <summary>The money the register has counted, against what it says was taken.</summary>
	public CashDrawer Drawer => CashDrawer.For(Services.Settings.Station.StationName, Day, _dayMoves, Services.DrawerCounts.All(), Services.Settings.Station.RegisterNumber, DrawerOf);
	/// <summary>Which drawer a register uses on the day shown.</summary>
	private Func<int, int> DrawerOf => RegisterNow.DrawerOf(Services, Day);

	/// <summary>
	/// This register's opening float for the day (F8): the drawer's starting cash, typed by the cashier
	/// when nothing was typed that morning - Ctrl-O on the sale screen does the same.
	/// </summary>
	public async Task TypeFloatAsync()
	{
		// Refreshed only when a float was actually typed. The rail keys are refreshed either way.
		if (await OpeningFloat.TypeAsync(Services, Day) is not null)
			Refresh();
		RefreshActions();
	}

	/// <summary>Who is signed in - the one whose Z report this is (<see cref="OperatorSession.AsCashier"/>).</summary>
	private Operator? Person => Services.Authorization.CurrentOperator.AsCashier();

	/// <summary>
	/// The Z report taken on <i>this</i> register for the day shown by the signed-in cashier, or null
	/// (<see cref="ZReportTaken.SameCloseAs"/>).
	/// </summary>
	public ZReportTaken? TakenZ =>
		Services.ZReports.All().FirstOrDefault(z => z.SameCloseAs(Services.Settings.Station.RegisterNumber, Day, Person?.Id));

	/// <summary>
	/// "Take Z report" (F10): closes up this register's day in the cashier's name. The cashier is
	/// whoever is signed in; with nobody signed in, the name is asked for. F9 is the X report - looking
	/// and printing without it.
	///
	/// The order: the name first, then whether a Z report may be taken, then the cash counted in the
	/// drawer - unless it was counted already and no cash has moved since - then, after a confirmation
	/// naming what taking it does, the take, the print and the card batch figures.
	/// </summary>
	public async Task TakeZAsync()
	{
		// Removed from head office: a refused close is a close and nothing more.
		if (await RemovedAsync())
			return;

		// The register is the close's key, not a varying field: changed mid-way, the name check would run
		// against another register's Z reports while the take still wrote this register's row.
		int register = Services.Settings.Station.RegisterNumber;

		// Who ran the desk: the signed-in name, or asked for when nobody is signed in.
		var person = Person;
		var name = person?.Name;
		if (person is null)
		{
			var who = new PromptViewModel("Take Z report (F10)", "Who ran this register?", string.Empty,
				text => ZReportTaken.TakeProblem(register, Day, null, text, Services.ZReports.All()));
			if (!await Services.Dialogs.ShowAsync(who)) return;
			// The name is trimmed before the take check, so surrounding spaces cannot make a
			// second Z report look like another person's.
			name = who.Text.Trim();
		}

		// Checked again with the final name even after the prompt validated it, because a
		// signed-in cashier skips the prompt.
		string? problem = ZReportTaken.TakeProblem(register, Day, person?.Id, name!, Services.ZReports.All());
		if (problem is not null)
		{
			await Services.Dialogs.ShowAsync(new MessageViewModel("Take Z report (F10)", problem));
			return;
		}

		// The station name travels with the report, and the counted totals are worked out with it.
		string station = Services.Settings.Station.StationName;
		var counts = Services.DrawerCounts.All();
		// All money computed against the drawer of THIS register, so the count, the movements after it,
		// and the report's expected-at-count all refer to the same cash.
		var moves = CashMovesNow();
		Func<int, int> drawerOf = DrawerOf;

		// Only an existing closing count for this register's drawer on this day can spare the
		// cashier a recount.
		var already = DrawerCount.ClosingOf(counts, register, station, Day, drawerOf);
		var drawer = already is null ? null : CashDrawer.For(station, Day, moves, counts, register, drawerOf);
		// The earlier count is reused only when no cash moved after it. Any sale, payout or drop
		// since makes the count stale and a new one is asked for.
		var unchanged = drawer is { MovesAfterCount: 0 } ? already : null;

		// Everything the take writes is stamped with this moment.
		var takenAt = Services.Clock.Now;

		DrawerCount counted;
		if (unchanged is not null)
			counted = unchanged;
		else
		{
			var amount = new PromptViewModel("Take Z report (F10)", already is null
					? $"Count the cash in the drawer of {station} now, and type it."
					: $"Count the cash in the drawer of {station} now, and type it - cash has gone in or out since it was {already.Describe()}.",
				string.Empty, DrawerCount.AmountProblem);
			if (!await Services.Dialogs.ShowAsync(amount)) return;
			counted = new DrawerCount(Guid.CreateVersion7(), register, station, Day,
				DrawerCountKind.Closing, DrawerCount.ParseAmount(amount.Text)!.Value, person?.Id, name, takenAt);
		}

		// The reused count is already in the counts. A new one is appended only for this
		// reckoning, because it is not recorded until the cashier confirms.
		var reckoned = CashDrawer.For(station, Day, moves, unchanged is not null ? counts : counts.Append(counted), register, drawerOf);
		string whose = person is null ? "Every sale on this register" : $"{name}'s sales on this register";
		string prefix = unchanged is null ? string.Empty : CountedAlready(unchanged, station) + " ";
		var confirm = new ConfirmViewModel("Take Z report (F10)",
			string.Create(CultureInfo.InvariantCulture, $"Close up register {register} for {Day:ddd d MMM yyyy} in {name}'s name? {prefix}{Reckoned(reckoned)} {whose} that day can no longer be corrected or edited - a return is still allowed. It cannot be undone."),
			"Take Z report", false, "No");
		if (!await Services.Dialogs.ShowAsync(confirm))
			return;

		var report = new ZReportTaken(Guid.CreateVersion7(), register, Day, person?.Id, name!,
			station, takenAt);
		// The count is written before the Z report. A retired register refuses either write, and
		// the close then stops at an X report.
		try
		{
			// A reused count is not recorded again, so it is never duplicated.
			if (unchanged is null)
				Services.DrawerCounts.Record(counted);
			Services.ZReports.Record(report);
		}
		catch (RegisterRetiredException ex)
		{
			await RefusedAsync(ex.Cause);
			return;
		}
		Services.Log.Write("Sale", unchanged is null
			? $"took {report.Describe()}; drawer counted {Money.Format(counted.Amount)}"
			: $"took {report.Describe()}; the drawer was counted already ({Money.Format(counted.Amount)}, {counted.Describe()})");
		// The Z report is this register's, so the printout after it is switched back to this
		// register even if every register was shown.
		EveryRegister = false;
		var cardLines = new List<string>();
		// Cleared before the summary step, so a failure there cannot leave the last take's card
		// lines on this print.
		_cardBatchPrinted = null;
		_takingZ = report;
		// The terminal summary runs before the print, so its lines can be the report's last lines.
		// The batch close runs only after printing, because closing first would empty the batch
		// being compared.
		string? cardStep = await GuardedAsync(() => SummaryStepAsync(station));
		_takingZ = null;
		if (cardStep is { Length: > 0 })
			cardLines.Add(cardStep);
		// The report names the Z report just taken, and goes to the printer again.
		Refresh();
		await PrintCommand.ExecuteAsync(null);
		// Closing the batch and asking the processor come after the print and never stop the
		// close. A failure only becomes a note.
		string? closeStep = await GuardedAsync(() => CloseAndProcessorStepAsync());
		if (closeStep is { Length: > 0 })
			cardLines.Add(closeStep);
		if (cardLines.Count > 0)
			await Services.Dialogs.ShowAsync(new MessageViewModel(CardBatchTitle, string.Join(" ", cardLines)));
	}

	/// <summary>
	/// Every outcome of reporting the day to the card terminal is a note, and no one refusal reaches the
	/// close: the Z report stands whatever they say, and Alt+B asks again.
	/// </summary>
	private async Task<string?> GuardedAsync(Func<Task<string?>> step)
	{
		try
		{
			return await step();
		}
		catch (Exception x) when (x is not OutOfMemoryException)
		{
			Services.Errors?.Write("Card batch after the Z report",
				"The card batch could not be set beside this register's cards - the Z report stands; Alt+B asks again.", x);
			Services.Log.Write("Card terminal",
				"The card batch could not be set beside this register's cards - the Z report stands; Alt+B asks again.",
				succeeded: false);
			return "The card batch could not be set beside this register's cards - the Z report stands; Alt+B asks again.";
		}
		finally
		{
			// Runs whatever the outcome, so the rail keys are enabled again after a card step.
			IsPrinting = false;
		}
	}

	/// <summary>
	/// The card terminal's own summary of its open batch, beside this register's cards (F10). Today's
	/// batch only: the open batch belongs to the day it was started.
	/// </summary>
	private async Task<string?> SummaryStepAsync(string station)
	{
		if (Services.Devices.PaymentTerminal is not IPaymentTerminalBatch device || !HasCardBatch || !device.HasSummary)
			return null;
		// The terminal's open batch is always today's, so an older day gets a printed note instead
		// of a comparison that would mislead.
		if (Day != Today)
		{
			_cardBatchPrinted = (Day, Wrap("Not compared: the card terminal's open batch is today's, not this day's.").ToList());
			return null;
		}
		IsPrinting = true;
		PrintStatus = "Asking the card terminal for its batch summary...";
		var (said, printed) = await CompareTerminalAsync(device, station);
		_cardBatchPrinted = (Day, printed);
		return said;
	}

	/// <summary>
	/// The batch is closed on the card terminal only when the store's settings ask for it; then the
	/// processor's report, where the model has one, follows it. Neither is a refusal the close stops for.
	/// </summary>
	private async Task<string?> CloseAndProcessorStepAsync()
	{
		bool closeIt = Services.Settings.Store.CardFees.CloseCardBatchAtZ;
		// Nothing to do when the settings do not close the batch and the terminal has no processor
		// reports.
		if (Day != Today
			|| Services.Devices.PaymentTerminal is not IPaymentTerminalBatch device
			|| !HasCardBatch || (!closeIt && !device.HasReports))
			return null;
		IsPrinting = true;
		string said = string.Empty;
		bool closedNow = false;
		if (closeIt)
		{
			PrintStatus = "Closing the card batch on the card terminal...";
			var close = await device.CloseBatchAsync();
			Services.Log.Write("Card terminal", ClosedAtZ + close.Message, close.Closed);
			closedNow = close.Closed;
			// When the terminal did not close the batch, the note tells the cashier to close it by
			// hand.
			said = close.Message + (closedNow ? string.Empty : " Close it on the card terminal.");
		}
		if (device.HasReports)
		{
			PrintStatus = "Asking the processor for the day's card batch...";
			// After a close the processor is asked again, since its report can lag behind the
			// close.
			said = (said + " " + await CompareAsync(device, RegisterCardTotal(Services.Settings.Station.StationName), askAgain: closedNow)).Trim();
		}
		return said;
	}

	/// <summary>
	/// The note wrapped at the printed width, so no tail is cut off. Continuation lines keep the text's
	/// own indentation, a step further in so the line and its note read as one.
	/// </summary>
	private static IEnumerable<string> Wrap(string text)
	{
		string indent = new string(' ', text.Length - text.TrimStart(' ').Length);
		var line = new System.Text.StringBuilder(indent);
		bool first = true;
		// Each line has room for the width less the indent and the two-space continuation step,
		// but never under 10 characters. At width 90 with a 4-space indent that is 84.
		int room = Math.Max(10, PrintedWidth - indent.Length - 2);
		// A word longer than the room is cut into room-sized pieces so no piece overruns a line. A
		// 200-character word with room 84 gives pieces of 84, 84 and 32.
		foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.SelectMany(w => w.Length <= room
				? [w]
				: Enumerable.Range(0, (w.Length + room - 1) / room).Select(i => w.Substring(i * room, Math.Min(room, w.Length - i * room)))))
		{
			// The first word on a line is always placed, even if it alone is as long as the width,
			// so the loop cannot stall on an empty line.
			if (!first && line.Length + 1 + word.Length > PrintedWidth)
			{
				yield return line.ToString();
				// Continuation lines keep the text's own indent plus two spaces.
				line.Clear().Append(indent).Append("  ");
				first = true;
			}
			line.Append(first ? word : " " + word);
			first = false;
		}
		// Text with no words yields no line at all, not an empty one.
		if (!first)
			yield return line.ToString();
	}

	/// <summary>
	/// Whether this register's card terminal has a batch to compare the register against (Alt+B).
	/// </summary>
	public bool HasCardBatch =>
		Services.Devices.PaymentTerminal is GuardedPaymentTerminal guarded && guarded.HasBatch
		|| PaymentTerminals.Unguarded(Services.Devices.PaymentTerminal) is IPaymentTerminalBatch;

	/// <summary>
	/// Alt+B: the card terminal's open batch and the processor's report of the day's batches, each set
	/// beside this register's card payments for the day shown.
	/// </summary>
	public async Task CompareCardBatchAsync()
	{
		if (Services.Devices.PaymentTerminal is not IPaymentTerminalBatch device)
			return;
		IsPrinting = true;
		string said;
		try
		{
			// What the register says it has been paid on its cards that day.
			decimal mine = RegisterCardTotal(Services.Settings.Station.StationName);
			var hint = new List<string>();
			// What the card terminal holds, beside that: its open batch, and the processor's own record of the day.
			if (device.HasSummary)
			{
				if (Day != Today)
					hint.Add(string.Create(CultureInfo.InvariantCulture, $"The card terminal's summary is of its open batch - today's cards - so it is not set beside {Day:ddd d MMM}."));
				else
				{
					PrintStatus = "Asking the card terminal for its batch summary...";
					hint.Add((await CompareTerminalAsync(device, Services.Settings.Station.StationName)).Said);
				}
			}
			// A terminal with neither a summary nor processor reports still goes to the processor,
			// so the dialog is never empty.
			if (device.HasReports || !device.HasSummary)
			{
				PrintStatus = "Asking the processor for the day's card batch...";
				hint.Add(await CompareAsync(device, mine));
			}
			said = string.Join(" ", hint);
		}
		finally
		{
			IsPrinting = false;
		}
		// The combined note is set as status only after the finally block has reset IsPrinting.
		PrintStatus = said;
		await Services.Dialogs.ShowAsync(new MessageViewModel(CardBatchTitle, said));
	}

	/// <summary>This register's card total for the day shown, as the card terminal settles it.</summary>
	private decimal RegisterCardTotal(string station) =>
		CardBatchReconciliation.TerminalTotal(DailyClose.For(
			Services.Sales.Completed,
			Services.Sales.Voided.Select(v => v.Entry),
			Day,
			station,
			Services.DealerBook.PaymentsTaken(),
			Services.LayawayBook.PaymentsTaken(),
			Services.StoredValueBook.Adjustments(),
			Services.Settings.Station.RegisterNumber,
			DrawerOf));

	/// <summary>The register's own card figures for the day shown, as the card terminal settles them.</summary>
	/// <param name="since">The figures since the given moment (the card batch's close after a Z report) instead of the whole day.</param>
	public RegisterCardFigures RegisterFigures(string station, DateTimeOffset? since = null)
	{
		// The day's dealer and layaway payments too: their cards were handled on this terminal.
		var moves = Services.Sales.Completed;
		var dealers = Services.DealerBook.PaymentsTaken();
		var layaways = Services.LayawayBook.PaymentsTaken();
		var period = ReportPeriod.Day(Day, Day.ToString("dddd", CultureInfo.InvariantCulture));
		return RegisterCardFigures.From(moves, dealers, layaways, period.Covers, station, since);
	}

	/// <summary>The terminal's summary set beside this register's cards: what is said, and the lines printed on the report.</summary>
	private async Task<(string Said, IReadOnlyList<string> Printed)> CompareTerminalAsync(IPaymentTerminalBatch terminal, string station)
	{
		var read = await terminal.TerminalSummaryAsync();
		// Card payments still unresolved are passed along so the comparison can account for them.
		var shown = Services.UnresolvedCards.Open().Select(u => u.ForClose).ToList();
		var (summary, error) = read;
		if (summary is null)
		{
			string failed = $"The card terminal's summary was not set beside this register's cards: {error}.";
			Services.Log.Write("Card terminal", failed);
			return (failed, Wrap(failed).ToList());
		}
		// The terminal says "same batch" about ITS one batch: after a close at an earlier Z report today
		// the batch is closed and its summary holds only the cards since, so the comparison is given that
		// to take into account.
		var lastClose = LastCloseToday();
		// Counts as an earlier close only when none is found in the log tail, the store closes the
		// batch at Z, and a Z report other than the one being taken exists for this register and
		// day. Then the terminal's batch may hold only the cards since.
		bool closedEarlierToday = lastClose is null && Services.Settings.Store.CardFees.CloseCardBatchAtZ
			&& Services.ZReports.All().Any(z => z.Register == Services.Settings.Station.RegisterNumber && z.Day == Day
				&& z.Id != _takingZ?.Id);
		// With a close found, only the register's cards since that moment are set beside the
		// terminal's summary, since the terminal's batch started again then.
		var said = CardBatchReconciliation.CompareTerminal(RegisterFigures(station, lastClose), summary,
			terminal.SharedByRegisters, shown,
			closedEarlierToday ? "the batch closed at an earlier Z report today - the terminal then holds only the cards since" : null);
		string cue = lastClose is { } after
			? string.Create(CultureInfo.InvariantCulture, $"Since the card batch closed at {after.ToLocalTime():h:mm tt}: ")
			: string.Empty;
		Services.Log.Write("Card terminal", cue + said.Said, said.Agree);
		// When the comparison runs since a close, the cue comes first on the printed lines,
		// without its trailing space.
		IReadOnlyList<string> printed = cue.Length == 0 ? said.Printed : [cue.Trim(), .. said.Printed];
		return (cue + said.Said, printed.SelectMany(Wrap).ToList());
	}

	/// <summary>The instant the day's card batch last closed after a Z report; null while the batch is still open.</summary>
	private DateTimeOffset? LastCloseToday() => Services.Log.Tail(count: 500)
		.Where(e => e.Source == "Card terminal" && e.Succeeded == true && e.Message.StartsWith(ClosedAtZ, StringComparison.Ordinal)
			&& e.At.ToLocalTime().Date == Day.ToDateTime(TimeOnly.MinValue).Date)
		.Select(e => (DateTimeOffset?)e.At)
		.Max();

	/// <summary>The processor's report of the day's batches set beside this register's card total.</summary>
	private async Task<string> CompareAsync(IPaymentTerminalBatch terminal, decimal mine, bool askAgain = true)
	{
		var (totals, error) = await terminal.BatchTotalsAsync(Day, askAgain);
		if (totals?.Batches is not { Count: > 0 })
		{
			string failed = $"The processor's batch report was not set beside it: {error}.";
			Services.Log.Write("Card terminal", failed);
			return failed;
		}
		var (agree, said) = CardBatchReconciliation.Compare(mine, totals, terminal.SharedByRegisters);
		Services.Log.Write("Card terminal", said, agree);
		return said;
	}

	/// <summary>The day's cash movements of every register, down to now.</summary>
	private IReadOnlyList<CashMove> CashMovesNow() =>
		DailyClose.For(
			Services.Sales.Completed,
			Services.Sales.Voided.Select(v => v.Entry),
			Day,
			null, dealerPayments: Services.DealerBook.PaymentsTaken(), layawayPayments: Services.LayawayBook.PaymentsTaken(), storeCreditIssued: Services.StoredValueBook.Adjustments()).CashMoves;

	/// <summary>The register's name from its number.</summary>
	private string NameOf(int register) => RegisterNow.NameOf(Services, register);

	private int? RegisterOf(string stationName) =>
		Services.Sales.Completed.Where(s => string.Equals(s.StationName, stationName, StringComparison.OrdinalIgnoreCase))
			.Select(s => (int?)s.Number.Register)
			.FirstOrDefault()
		?? Services.ZReports.All()
			.Where(z => string.Equals(z.StationName, stationName, StringComparison.OrdinalIgnoreCase))
			.Select(z => (int?)z.Register)
			.FirstOrDefault();

	private static readonly string[] DateFormats = ["yyyy-MM-dd", "M/d/yyyy", "M/d/yy", "M/d", "d MMM yyyy", "d MMM", "MMM d yyyy", "MMM d"];

	public string? CheckDay(string text) => CheckDay(text, Today);

	public static string? CheckDay(string text, DateOnly today)
	{
		if (ParseDay(text, today) is not { } day)
			return "Type a date, for example 9/21 or 2026-09-21.";
		// Today is allowed, so a close at night is still today's. Only days after today are
		// refused.
		return day > today ? "That day has not happened yet." : null;
	}

	/// <summary>The day typed, in any of <see cref="DateFormats"/>; a day without a year is in today's year.</summary>
	public static DateOnly? ParseDay(string text, DateOnly today)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		string trimmed = text.Trim();
		foreach (string format in DateFormats)
		{
			// Formats are tried in order, and the first match wins. "M/d/yy" comes before the
			// year-less "M/d".
			if (DateOnly.TryParseExact(trimmed, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
				return format.Contains('y', StringComparison.Ordinal) ? parsed : new DateOnly(today.Year, parsed.Month, parsed.Day);
		}
		return null;
	}

	private async Task PickDayAsync()
	{
		var prompt = new PromptViewModel("Daily close for another day", "Day (for example 9/21 or 2026-09-21)",
			Day.ToString("M/d/yyyy", CultureInfo.InvariantCulture), CheckDay);
		// The day is parsed again from the text, because the prompt only returns whether it was
		// accepted.
		if (await Services.Dialogs.ShowAsync(prompt) && ParseDay(prompt.Text, Today) is { } day)
			Day = day;
	}

	private void Refresh()
	{
		// The register's own close counts the sales rung up on this register; the whole-store close
		// counts all of them together.
		string? station = EveryRegister ? null : Services.Settings.Station.StationName;
		var voids = Services.Sales.Voided.Select(v => v.Entry);
		// Register number 0 stands for the whole-store close, in step with the null station.
		var totals = DailyClose.For(Services.Sales.Completed, voids, Day, station, Services.DealerBook.PaymentsTaken(), Services.LayawayBook.PaymentsTaken(), Services.StoredValueBook.Adjustments(), register: EveryRegister ? 0 : Services.Settings.Station.RegisterNumber, drawerOf: DrawerOf);
		Totals = totals;
		var rows = new List<ReportFigure>
		{
			new("Sales", Count(totals.SaleCount)),
			new("Gross sales", Money.Format(totals.Gross)),
			new("Discounts", Minus(totals.Discounts)),
			new("Returns", Minus(totals.Returns)),
			new("Sales tax", Money.Format(totals.Tax)),
			new("Taken", Money.Format(totals.Taken), Emphasis: true),
			new("Cash", Money.Format(totals.Cash)),
			new("Checks", Money.Format(totals.Check)),
			new("Cards", Money.Format(totals.Card)),
			new("Tendered", Money.Format(totals.Tendered), Emphasis: true),
			new("Cancelled transactions", Count(totals.VoidCount)),
		};
		// A vendor payment adds to the drawer but was not a sale, so it sits above the cancelled
		// transactions line.
		if (totals.DealerPaymentCount > 0)
		{
			// Positions 10 and 11 count on the fixed list above: between Tendered and Cancelled
			// transactions. The rows inserted below find their places by label, so they must come
			// after these index-based inserts.
			rows.Insert(10, new ReportFigure("Vendor payments (not sales)", Money.Format(totals.DealerPayments)));
			rows.Insert(11, new ReportFigure("Taken in, all together", Money.Format(totals.TakenIn), Emphasis: true));
		}
		// The card fee is tendered on the card terminal but was not a sale of anything, so it sits under
		// the cards. The line only where one was recorded.
		if (totals.CardFees != 0)
			rows.Insert(rows.FindIndex(r => r.Label == "Cards") + 1,
				new ReportFigure(totals.CardFeeName, Money.Format(totals.CardFees), false, "on top of the cards: the shop's, not a vendor's"));
		// The cash discounts sit just under the discounts they add to.
		if (totals.CashDiscounts != 0 || totals.CashDiscountsGivenBack != 0)
			rows.Insert(rows.FindIndex(r => r.Label == "Discounts") + 1,
				new ReportFigure($"  {totals.CashDiscountName}", Minus(totals.CashDiscounts), false,
					DailyCloseReport.CashDiscountWho(totals)));
		// The no-receipt rows sit under the returns they are part of.
		if (totals.NoReceiptReturnCount > 0)
			rows.Insert(rows.FindIndex(r => r.Label == "Returns") + 1,
				new ReportFigure($"  of which, no receipt ({Count(totals.NoReceiptReturnCount)})", Minus(totals.NoReceiptGoods)));
		// Card payments taken on a separate card machine, under the cards they are part of.
		if (totals.SeparateMachineCard != 0)
			rows.Insert(rows.FindIndex(r => r.Label == "Cards") + 1,
				new ReportFigure("  of which, separate card machine", Money.Format(totals.SeparateMachineCard)));
		// Shown when layaway or vendor payments also went to a separate machine, so the sale-only
		// line above is not the whole amount.
		if (totals.LayawaySeparateMachineCard != 0 || totals.DealerPaymentSeparateMachineCard != 0)
			rows.Insert(rows.FindIndex(r => r.Label == "Tendered") + 1,
				new ReportFigure("Separate card machine, all together", Money.Format(totals.SeparateMachineAllTogether)));
		// The difference row comes only when nonzero, and always last among the totals.
		if (totals.Difference != 0)
			rows.Add(new ReportFigure("DIFFERENCE", Money.Format(totals.Difference), Emphasis: true));

		// The drawer - the money the report is measured against.
		var counts = Services.DrawerCounts.All();
		// This register's view still takes every register's cash moves, because CashDrawer.For
		// picks out the moves of this register's drawer.
		_dayMoves = EveryRegister ? totals.CashMoves : CashMovesNow();
		var drawers = EveryRegister ? CashDrawer.Every(Day, _dayMoves, counts, RegisterOf, NameOf, DrawerOf)
			: [CashDrawer.For(Services.Settings.Station.StationName, Day, _dayMoves, counts, Services.Settings.Station.RegisterNumber, DrawerOf)];
		var drawerTotals = new DrawerTotals(drawers);
		string countHint = Removed ? "no Z report is taken on this register" : "F10 Take Z report asks for it";
		var (drawersTitle, drawerRows) = drawers.Count switch
		{
			0 => ("Cash drawers", (IReadOnlyList<ReportFigure>)[new ReportFigure("Drawers", "-", false, "no register took cash or counted its drawer that day")]),
			1 when !EveryRegister
				=> (DailyCloseReport.DrawerHeading(drawers[0]), DailyCloseReport.DrawerRows(drawers[0], countHint).Select(ReportFigure.From).ToList()),
			_ => ($"Every drawer together ({Count(drawers.Count)})", DailyCloseReport.DrawerTotalRows(drawerTotals).Select(ReportFigure.From).ToList()),
		};
		drawerRows = [.. drawerRows, new ReportFigure("Z report",
			TakenZ is not null ? $"taken by {TakenZ.Name}, {TakenZ.TakenAt.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture)}" : "not taken",
			false, TakenZ is not null ? string.Empty : Removed ? "this is an X report" : "this is an X report - F10 takes it")];

		string day = Day == Today ? "Today" : Day == Today.AddDays(-1) ? "Yesterday" : Day.ToString("dddd", CultureInfo.InvariantCulture);
		var editedInvoices = Services.Corrections.All().Where(c => c.Kind == CorrectionKind.EditDetails)
			.Select(c => c.Invoice).ToHashSet();
		// The Z reports taken on THIS register for the day.
		var zReports = EveryRegister ? null
			: Services.ZReports.All().Where(z => z.Register == Services.Settings.Station.RegisterNumber && z.Day == Day).ToList();
		string opening = drawerTotals.MissingFloat.Count > 0
			? (EveryRegister
				? $" The opening float is missing for {string.Join(", ", drawerTotals.MissingFloat.Select(d => d.StationName))}."
				: " The opening float is missing: F8 types it (Ctrl-O on the sale screen).")
			: $" Opening float {Money.Format(drawerTotals.Float.GetValueOrDefault())}.";
		var report = DailyCloseReport.Render(totals, Services.Settings.Store.StoreName, Services.Clock.Now,
			Services.Settings.Station.StationName, withSales: ListSales,
			z: EveryRegister ? null : TakenZ,
			edited: editedInvoices,
			drawers: drawers, dayZs: zReports);
		// The card batch figures taken at the Z report are this report's last lines.
		if (!EveryRegister && _cardBatchPrinted is { } comparison && comparison.Day == Day && comparison.Lines.Count > 0)
			report = report with { Lines = [.. report.Lines, "", "CARD BATCH", .. comparison.Lines] };
		Show(report, rows, $"{day} ({Day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}), {station ?? "every register"}: {(totals.SaleCount == 0 ? "no sales." : $"{totals.SaleCount} sales, {Money.Format(totals.Tendered)} tendered, {Money.Format(totals.ExpectedCash)} cash taken.")}{(ListSales ? " Every sale is listed." : string.Empty)}{(drawers.Count == 0 ? string.Empty : opening + CountText(drawerTotals, countHint))}",
			drawersTitle, drawerRows);
	}

	private static string CountText(DrawerTotals drawers, string countHint)
	{
		// Counted with no over / short means the float is missing, so only the count is shown.
		if (drawers.Counted is { } counted && drawers.OverShort is null)
			return $" Counted {Money.Format(counted)}.";
		return drawers.Counted is { } c && drawers.OverShort is { } d
			? $" Counted {Money.Format(c)}: {(d == 0 ? "the drawer balances." : $"{Money.Format(Math.Abs(d))} {CashDrawer.Verdict(d)}.")}"
			: drawers.Drawers.Count == 1 ? $" The drawer is not counted yet - {countHint}." : " Not every drawer is counted yet.";
	}

	public static string CountedAlready(DrawerCount count, string station)
	{
		ArgumentNullException.ThrowIfNull(count);
		return $"The drawer of {station} was counted already for that day - {Money.Format(count.Amount)}, {count.Describe()} - and no cash has gone in or out since, so it is not counted again.";
	}
	private static string Reckoned(CashDrawer drawer) =>
		drawer.OverShort is not { } short_ ? $"Counted {Money.Format(drawer.Count.Amount)}; the opening float is missing, so no over / short is worked out."
		: $"Counted {Money.Format(drawer.Count.Amount)} against {Money.Format(drawer.ExpectedAtCount!.Value)} expected: {(short_ == 0 ? "the drawer balances." : $"{CashDrawer.Verdict(short_)} {Money.Format(Math.Abs(short_))}.")}";

/// <summary>Whether the office has taken this register down for new work: then no Z report is taken, and the reason is shown.</summary>
private async Task<bool> RemovedAsync()
{
	// A removal blocks only the Z report. The caller then stops before asking for a name or count.
	if (Services.Standing.ForNewWork is not { } removal)
		return false;
	await RefusedAsync(removal);
	return true;
}

private async Task RefusedAsync(JalmeTia.Core.Site.ViewerCause removal)
{
	// The close still prints as an X report; the Z report is refused.
	await Services.Dialogs.ShowAsync(new MessageViewModel("Take Z report (F10)",
		removal.Describe() + " The day's close prints as before, as an X report; no Z report is taken here."));
	RefreshActions();
}

	/// <summary>
	/// The keys in the rail for the day chosen: which day, whose sales, the opening float, the Z report,
	/// the card batch and End of Day.
	/// </summary>
	protected override IEnumerable<RailAction> ChoiceActions() =>
	[
		new RailAction("F2", "Today", new RelayCommand(() => Day = Today, () => !IsPrinting)) { Help = "Shows today's close." },
		new RailAction("F3", "Yesterday", new RelayCommand(() => Day = Today.AddDays(-1), () => !IsPrinting)) { Help = "Shows yesterday's close." },
		new RailAction("F4", "Other day", new AsyncRelayCommand(PickDayAsync, () => !IsPrinting)) { Help = "Asks for a date and shows that day's close." },
		new RailAction("F5", "This register", new RelayCommand(() => EveryRegister = false, () => !IsPrinting)) { Help = "Counts only the sales rung up on this register - the drawer in front of you." },
		new RailAction("F6", "Every register", new RelayCommand(() => EveryRegister = true, () => !IsPrinting)) { Help = "Counts the sales of every register together." },
		new RailAction("F7", "List sales", new RelayCommand(() => ListSales = !ListSales, () => !IsPrinting)) { Help = "Adds (or takes off) a list of every sale on the day, with how it was paid." },
		new RailAction("F8", "Opening float", new AsyncRelayCommand(TypeFloatAsync, () => !IsPrinting && !Removed && Day <= Today))
		{
			Help = "Types this register's opening float - the drawer's starting cash - for the day shown, when it was not typed that morning (Ctrl-O on the sale screen). Changing one already typed, or typing one for a day gone by, asks the admin PIN; not after the register's Z report for the day.",
		},
		new RailAction("F10", "Take Z report", new AsyncRelayCommand(TakeZAsync, () => !IsPrinting && !Removed && Day <= Today), RailTone.Caution)
		{
			Help = "Closes up this register for the day shown, in your name: asks for the cash counted in the drawer, shows the over / short, and prints it. Your sales here that day can no longer be corrected or edited (a return is still allowed). Once per person, register and day; never undone. Looking and printing without it (F9) is an X report, as many times as wanted.",
		},
		new RailAction("Alt+B", "Card batch", new AsyncRelayCommand(CompareCardBatchAsync, () => !IsPrinting && HasCardBatch), RailTone.Normal, HasCardBatch)
		{
			Help = "Sets the card terminal's own summary of its open batch, and the processor's report of the batches closed on the day shown (with the terminal's iPOSpays keys), beside this register's card total - again after the Z report, since the processor's report can lag behind a close.",
		},
		new RailAction("F11", "End of Day", new AsyncRelayCommand(EndOfDayAsync, () => !IsPrinting))
		{
			Help = "Opens End of Day for the whole store, for the day shown: every register's Z report, what is still missing, and the whole store's close; F10 there takes it once every Z report is in.",
		},
	];
}
