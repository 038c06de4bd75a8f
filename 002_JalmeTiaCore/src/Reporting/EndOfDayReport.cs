using System.Globalization;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// End of Day, F11 onward: the printed proof of the whole store for one day - per register, for every register,
/// agreed or not, and any the store is allowed not to count. <paramref name="status"/> is a check, not a lock.
/// </summary>
public static class EndOfDayReport
{
    public static ReportDocument Render(
        EndOfDayStatus status,
        DailyClose store,
        IReadOnlyDictionary<int, DailyClose> byRegister,
        IReadOnlyList<CashDrawer> drawers,
        EndOfDayTaken? taken,
        string storeName,
        DateTimeOffset printedAt,
        string printedOn,
        bool withSales = false,
        DayLocks? locks = null,
        ArrivedLate? late = null)
    {
        // storeName, drawers and printedOn are not checked here; only these three are required.
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(byRegister);

        // The reopen on this day, when there is one still and the day has not been taken again (F11.2).
        var reopen = taken is null ? locks?.ReopensOf(status.Day).LastOrDefault() : null;

        var doc = new List<string> { storeName };
        // The header is decided in a fixed order: taken beats reopened, reopened beats
        // nothing-to-close, and so on down to missing; reordering the checks changes what a day
        // with several states at once reports.
        doc.Add(taken is not null
            ? $"End of Day, WHOLE STORE - taken by {taken.Name}, {Time(taken.TakenAt)} on {taken.StationName}"
            : reopen is not null
                ? $"End of Day, WHOLE STORE - REOPENED by {reopen.Name}, {Time(reopen.At)} on {reopen.StationName}; not taken again yet"
                : status.NothingToClose
                    ? "End of Day, WHOLE STORE - not taken: nothing to close"
                    : status.OnlyCounted
                        ? "End of Day, WHOLE STORE - not taken yet: nothing sold and no drawer counted on the day itself - no Z report to wait for"
                        : status.Ready
                            ? "End of Day, WHOLE STORE - every Z report is in; not taken yet"
                            : "End of Day, WHOLE STORE - not taken: Z reports missing");
        doc.Add(status.Day.ToString("dddd dd MMM yyyy", CultureInfo.InvariantCulture));

        // The printed time uses the machine's local zone, like every other time on this page.
        doc.Add($"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {printedOn}");
        doc.AddRange(LockLines(status.Day, taken, locks));

        doc.Add(string.Empty);

        // EVERY register is on this page, agreed or not; a register taken out of use since is on it too, said back,
        // never missing.
        doc.Add($"Registers ({status.RegisterCount.ToString(CultureInfo.InvariantCulture)})");

        foreach (var r in status.Registers)
        {
            // Every Z, not just the first.
            var zLine = r.Retired
                ? "taken out of use since - no Z report waited for"
                : r.Zs.Count == 0 && r.ZsAfterClose.Count > 0
                    ? "Z report: taken while the day was closed - listed below"
                    : r.Zs.Count == 0
                        ? "Z report: MISSING"
                        : "Z report: " + string.Join(", ", r.Zs.Select(z => z.Name + " " + Time(z.TakenAt)));
            doc.Add($"  {r.StationName} (register {r.Register.ToString(CultureInfo.InvariantCulture)}) - {zLine}");

            if (byRegister.TryGetValue(r.Register, out var registerClose))
            {
                doc.Add(Takings(registerClose));
            }
        }

        // Takings on a register whose day was closed before it arrived: listed after the registers the Z report
        // waits for, in register order.
        foreach (var (number, registerClose) in byRegister.Where(r => status.Registers.All(x => x.Register != r.Key)).OrderBy(r => r.Key))
        {
            doc.Add($"  {registerClose.StationName} (register {number.ToString(CultureInfo.InvariantCulture)}) - counted here from a day closed before it arrived");
            doc.Add(Takings(registerClose));
        }

        // Registers that sold nothing and counted nothing on the day: written out and named, never a missing report.
        foreach (var r in status.Idle.Where(i => !byRegister.ContainsKey(i.Register)))
        {
            doc.Add($"  {r.Name} (register {r.Register.ToString(CultureInfo.InvariantCulture)}) - nothing sold, no drawer counted: no Z report needed");
        }

        doc.Add(string.Empty);

        if (status.Missing.Count > 0)
        {
            doc.Add("Still to take before End of Day:");
            doc.AddRange(status.Missing.Select(m => "  " + m.Describe()));
            doc.Add(string.Empty);
        }

        // Takings made after the Z report that covers them - in the figures, locked by no Z.
        if (status.AfterZ.Count > 0)
        {
            doc.Add("Rung up after the Z report that covers it - in the figures, locked by no Z:");
            // Each row is padded to fixed widths (number left in 10, time left in 9, total right
            // in 10) so the columns line up under monospaced print; a number longer than 10 pushes
            // the rest of its own row right.
            doc.AddRange(status.AfterZ.Select(a => string.Create(CultureInfo.InvariantCulture, $"  {a.Sale.Number,-10} {Time(a.Sale.CompletedAt),-9}{Money.Format(a.Sale.Totals.Total),10}   after {a.After.Name}'s Z at {Time(a.After.TakenAt)}")));
            doc.Add(string.Empty);
        }

        // An invoice can arrive the day after its own (F11.1): listed back HERE, on the day whose Z it printed in.
        if (late is not null && !late.IsEmpty)
        {
            doc.AddRange(late.Lines());
            doc.Add(string.Empty);
        }

        doc.Add("The whole store");
        // AppendBody writes the store totals and returns the header line that is passed on to the
        // document.
        var tableHeaderLine = DailyCloseReport.AppendBody(doc, store, withSales, null, drawers);

        doc.Add("End of Day by ____________________        Checked by ____________________");

        return new ReportDocument($"End of Day - whole store - {status.Day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}", doc)
        {
            TableHeaderLine = tableHeaderLine,
        };
    }

    /// <summary>
    /// What the page says about LOCKED days: a change dated here counts on the NEXT open day and says so.
    /// </summary>
    public static IEnumerable<string> LockLines(DateOnly day, EndOfDayTaken? taken, DayLocks? locks)
    {
        if (locks is null)
        {
            yield break;
        }

        // The locked line needs both a taking and a lock; a lock alone prints nothing.
        if (taken is not null && locks.LockOf(day) is not null)
        {
            yield return "The day is LOCKED: nothing more counts on it. A change dated it counts on the next open day, and says so there.";
        }

        // A taking that REPLACED an older one (F11.3): this page says whose it replaces and why.
        if (taken?.Replaces is { } replaced && locks.ClosesOf(day).FirstOrDefault(c => c.Id == replaced) is { } replaces)
        {
            var reopened = locks.ReopeningOf(replaces);
            var mark = reopened is null ? string.Empty : $" (reopened by {reopened.Name}, {Time(reopened.At)}: {reopened.Reason})";
            yield return $"REPLACES the End of Day taken by {replaces.Name}, {replaces.TakenAt.ToLocalTime().ToString("ddd d MMM h:mm tt", CultureInfo.InvariantCulture)}{mark}.";
            yield break;
        }

        // A reopen that stands: the stated reason, said on this page too (F11.2).
        if (taken is null && locks.ReopensOf(day).LastOrDefault() is { } reopen)
        {
            yield return $"Reopened: {reopen.Reason}. Changes count on the day again until End of Day is taken again (F10).";
        }
    }

    // 12-hour local time; no zone is printed.
    private static string Time(DateTimeOffset at) => at.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture);

    private static string Takings(DailyClose close)
    {
        // The fee part is left out entirely when card fees are exactly zero; a negative fee still
        // prints.
        var fee = close.CardFees != decimal.Zero ? $", {close.CardFeeName.ToLowerInvariant()} {Money.Format(close.CardFees)}" : string.Empty;

        return $"    {close.SaleCount.ToString(CultureInfo.InvariantCulture)} sales, {Money.Format(close.Taken)} taken: cash {Money.Format(close.Cash)}, checks {Money.Format(close.Check)}, cards {Money.Format(close.Card)}{fee}";
    }
}
