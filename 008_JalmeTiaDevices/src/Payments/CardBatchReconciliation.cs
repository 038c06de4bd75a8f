using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Devices.Payments;

/// <summary>
/// <b>The card side of the cashing-up count: what the register says was taken on cards, set
/// against what the card processor's batch and the card terminal's open batch hold.</b>
///
/// The comparison is worded for the cashier. Where the two sides differ, the answer names the
/// figures that differ and the likely reasons for the difference. A shared terminal's batch holds
/// every register's cards, so for such a terminal the figures are shown as this register's share
/// and decide nothing.
/// </summary>
public static class CardBatchReconciliation
{
    /// <summary>
    /// What the register says the processor's batch holds: the day's card takings and card fees,
    /// less what was taken on a separately run machine.
    /// </summary>
    public static decimal TerminalTotal(DailyClose close)
    {
        ArgumentNullException.ThrowIfNull(close);
        return close.Card + close.DealerPaymentCard + close.LayawayCard - close.SeparateMachineAllTogether
            + close.CardFees + close.CardFeesBackInCash;
    }

    /// <summary>
    /// Whether the processor's batch total matches the register's card figure, with the line that
    /// says so. On a shared terminal the batch holds every register's cards, so the answer is
    /// <c>null</c> and the line reports this register's share.
    /// </summary>
    public static (bool? Clear, string Line) Compare(decimal register, CardBatchTotals processor, bool shared)
    {
        ArgumentNullException.ThrowIfNull(processor);
        if (!shared)
        {
            // Decimal equality is exact: a one-cent difference between the batch and the register
            // makes this false.
            var match = processor.Total == register;
            return (match, Say(register, processor));
        }
        // The count is worded with an invariant culture so the figure reads the same whatever the
        // till's culture.
        string cards = processor.Count == 1 ? "card" : "cards";
        string count = processor.Count.ToString(CultureInfo.InvariantCulture);
        return (null, $"This register's share of the card batch: {Money.Format(register)} on this register; the processor's {Batches(processor)} for the "
            + $"shared terminal hold {Money.Format(processor.Total)} ({count} {cards}) from every register using it - compare the whole shop's cards on End of Day.");
    }

    private static string Batches(CardBatchTotals processor) => processor.Batches.Count switch
    {
        0 => "no batch",
        1 => "batch " + processor.Batches[0],
        _ => "batches " + string.Join(", ", processor.Batches),
    };

    /// <summary>
    /// <b>The card terminal's open-batch summary against the register's card figures, figure by
    /// figure.</b> The card row and the sales and returns rows decide the answer; voids, the
    /// credit and debit split, brands and fees are listed but do not decide it.
    /// </summary>
    /// <param name="unresolved">
    /// The reasons the day still has card attempts open. Named as possible explanations when the
    /// terminal does not agree.
    /// </param>
    public static CardTerminalComparison CompareTerminal(RegisterCardFigures register, CardTerminalSummary terminal, bool shared, IReadOnlyList<string>? unresolved = null, string? closedEarlier = null)
    {
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(terminal);
        var figures = new List<(string Text, bool Decides, bool Mismatch)>();

        // The card count is compared only while the terminal reports no voids and no
        // authorisations; the amount is always compared.
        int closeCards = terminal.Count, closeRegister = register.Count;
        // Lines that report no voids or authorisations count as zero, so a terminal that gives
        // neither leaves the count comparable.
        decimal closeVoids = terminal.Lines.Sum(l => l.Voids ?? 0m), closeAuths = terminal.Lines.Sum(l => l.Auths ?? 0);
        // The terminal's count includes voided and authorised cards, which the register never
        // holds, so counts only line up when both are zero.
        bool closeSet = closeVoids == 0m && closeAuths == 0m;
        bool closeCount = closeSet && closeCards != closeRegister;
        // The amount is compared whatever the voids: the terminal's net already leaves voided
        // cards out.
        bool closeAmount = terminal.Net != register.Net;
        bool closeMismatch = closeCount || closeAmount;
        // When the count is not compared, the difference is worded with a card difference of 0, so
        // it reads as an amount-only gap.
        figures.Add((!closeSet
            ? $"Cards: terminal {Money.Format(terminal.Net)} ({Cards(closeCards)} counted with its voids and authorisations - the count not compared), "
              + $"register {Cards(closeRegister)} for {Money.Format(register.Net)}"
              + (closeAmount && !shared ? " - " + CardsDifference(0, terminal.Net - register.Net) : string.Empty)
            : $"Cards: terminal {Cards(closeCards)} for {Money.Format(terminal.Net)}, register {Cards(closeRegister)} for {Money.Format(register.Net)}"
              + (closeMismatch && !shared ? " - " + CardsDifference(closeCards - closeRegister, terminal.Net - register.Net) : string.Empty),
            true, closeMismatch));
        // A terminal that reports no sales row on any line gets no sales figure, rather than a
        // zero that would read as a mismatch.
        if (terminal.Lines.Any(l => l.Sales is not null))
            figures.Add(Figure("Sales on cards", terminal.Lines.Sum(l => l.Sales ?? 0m), register.Sales, shared, true));
        if (terminal.Lines.Any(l => l.Returns is not null))
            figures.Add(Figure("Returns to cards", terminal.Lines.Sum(l => l.Returns ?? 0m), register.Refunds, shared, true));

        // Voids are listed, never compared: a voided card leaves the register's figures.
        if (terminal.Lines.Any(l => l.Voids is not null) && closeVoids != 0m)
            figures.Add(($"Voids: terminal {Money.Format(closeVoids)} (voided cards leave the register's figures; not compared)", false, false));

        // Credit and debit are compared as the cashier recorded them: a difference is named as a
        // possible explanation but never decides the answer. When some of the register's cards
        // have no recorded type the line is named and not compared.
        bool mislabelled = false;
        foreach (var (type, word) in new (CardType Value, string Word)[] { (CardType.Credit, "Credit"), (CardType.Debit, "Debit") })
        {
            // A line's type is found by its application name containing "Credit" or "Debit",
            // ignoring case; a name holding both words counts toward each.
            var typeLines = terminal.Lines.Where(l => l.Application.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
            if (typeLines.Count == 0) continue;
            // Lines with neither sales nor a count carry nothing to set against the register, so
            // the type is skipped.
            if (typeLines.All(l => l.Sales is null && l.Count is null)) continue;
            // The terminal's figure for a type is net of returns, e.g. sales 120.00 less returns
            // 20.00 gives 100.00.
            decimal onTerminal = typeLines.Sum(l => (l.Sales ?? 0m) - (l.Returns ?? 0m));
            // With any untyped card, the register's per-type totals fall short of its cards, so a
            // comparison would report a false gap.
            if (register.UntypedCount > 0)
                figures.Add(($"{word}: terminal {Money.Format(onTerminal)}; not compared - {Cards(register.UntypedCount)} on the register have no card type "
                             + $"(credit or debit is asked only while the shop's card fee is on)", false, false));
            else
            {
                // A type the register never saw counts as 0, so terminal cards of that type show
                // as a gap.
                decimal onRegister = register.ByType.TryGetValue(type, out var r) ? r : 0m;
                var figure = Figure(word, onTerminal, onRegister, shared, false);
                // Any type mismatch is remembered so a mislabelled card can be offered as a cause
                // even when the answer is clear.
                mislabelled |= figure.Mismatch;
                figures.Add(figure.Mismatch
                    ? ($"{figure.Text} (as the cashier answered credit or debit; not deciding)", false, true)
                    : figure);
            }
        }

        // Brands and fees have no terminal side to compare against.
        figures.Add(("Brands: the terminal's summary gives none", false, false));
        // Fees are already inside the register's net, so they are listed only to explain the card
        // figure.
        figures.Add(("Fees: the terminal's summary gives none; the register's " + Money.Format(register.Fees) + " of card fees are included in the cards above", false, false));

        // A shared terminal's batch holds every register's cards, so it decides nothing here and
        // the figures are listed as this register's share.
        if (shared)
            return new CardTerminalComparison(null, "This register's share of the shared card terminal's open batch (the batch holds every register's cards that use it):", [.. figures.Select(l => l.Text)], Array.Empty<string>());

        // Only figures marked as deciding can turn the answer; credit, debit, voids, brands and
        // fees never do.
        var reconciled = !figures.Any(l => l.Decides && l.Mismatch);
        var lines = new List<string>();
        // This cause is listed on a clear answer too, since a type mismatch does not decide it.
        if (mislabelled) lines.Add("a card the cashier called credit or debit that the terminal ran as the other");

        if (reconciled)
        {
            return new CardTerminalComparison(
                true,
                "The card terminal's open batch agrees with this register:",
                [.. figures.Select(l => l.Text)],
                lines);
        }

        // Unresolved attempts are named only when the terminal disagrees, because on a match they
        // explain nothing.
        foreach (string saidWord in unresolved ?? Array.Empty<string>())
            lines.Add($"an unresolved card attempt on this register ({saidWord}) - look it up on the terminal");

        // Positive means more on the terminal, e.g. terminal 105.00 against register 100.00 gives
        // 5.00.
        decimal gap = terminal.Net - register.Net;

        // A gap equal to the register's logged terminal fees is explained by the terminal's own
        // surcharge, which its summary may leave out.
        if (register.TerminalFees != 0m && Math.Abs(gap) == register.TerminalFees)
            lines.Add($"the terminal's own surcharge ({Money.Format(register.TerminalFees)} booked on the register) - its summary may leave it out");
        // The caller's wording is passed through unchanged.
        if (closedEarlier is not null)
            lines.Add(closedEarlier);

        // More on the terminal than on the register.
        if (gap > 0 || (closeSet && closeCards > closeRegister))
        {
            // Both directions can be listed at once when the count and the amount point opposite
            // ways.
            lines.Add("a card run or refunded on the terminal by hand, not sent from the register");
            lines.Add("a sale on another register sharing this terminal (then set \"This terminal is shared by more than one register\")");
            lines.Add("an earlier day's cards still in the open batch");
        }

        // Less on the terminal than on the register.
        if (gap < 0 || (closeSet && closeCards < closeRegister))
        {
            lines.Add("a card the terminal no longer holds in its open batch - its batch closed today before this, or a card voided on the terminal"
                + (closeVoids != 0m ? $" (terminal voids {Money.Format(closeVoids)})" : string.Empty));
        }

        // Only mismatched figures are shown on disagreement, so the cashier sees just what
        // differs.
        return new CardTerminalComparison(
            false,
            "The card terminal's open batch does NOT agree with this register:",
            [.. figures.Where(l => l.Mismatch).Select(l => l.Text)],
            lines);
    }

    /// <summary>One compared figure: the two amounts, the difference on a mismatch, and whether the answer depends on it.</summary>
    private static (string Text, bool Decides, bool Mismatch) Figure(string label, decimal terminal, decimal register, bool shared, bool decides)
    {
        decimal gap = terminal - register;
        string sample = $"{label}: terminal {Money.Format(terminal)}, register {Money.Format(register)}";
        // Mismatch is recorded even on a shared terminal; only the wording of the difference is
        // held back.
        return (gap != 0m && !shared ? $"{sample} - {Money.Format(Math.Abs(gap))} more on the {(gap > 0 ? "terminal" : "register")}" : sample, decides, gap != 0m);
    }

    private static string Cards(int n) => string.Create(CultureInfo.InvariantCulture, $"{n} {(n == 1 ? "card" : "cards")}");

    /// <summary>How the card row's difference is worded: cards and amount on the same side name the cards; otherwise each difference is named on its own.</summary>
    private static string CardsDifference(int cards, decimal amount)
    {
        // The card count is given without a sign; the direction is put into the wording instead.
        string n = Math.Abs(cards) == 1 ? "one card" : string.Create(CultureInfo.InvariantCulture, $"{Math.Abs(cards)} cards");
        // Cards and amount pointing the same way are worded as whole cards missing on one side;
        // mixed signs fall through to separate clauses.
        return cards > 0 && amount > 0m ? $"{n} of {Money.Format(amount)} {(Math.Abs(cards) == 1 ? "is" : "are")} on the terminal but not the register"
            : cards < 0 && amount < 0m ? $"{n} of {Money.Format(-amount)} {(Math.Abs(cards) == 1 ? "is" : "are")} on the register but not the terminal"
            : cards == 0 ? $"the same number of cards, {Money.Format(Math.Abs(amount))} more on the {(amount > 0 ? "terminal" : "register")}"
            : amount == 0m ? $"the same amount, {n} more on the {(cards > 0 ? "terminal" : "register")}"
            : $"{n} more on the {(cards > 0 ? "terminal" : "register")}, {Money.Format(Math.Abs(amount))} more on the {(amount > 0 ? "terminal" : "register")}";
    }

    /// <summary>The processor batch line: the register's card figure against the batch, and where to look when they differ.</summary>
    public static string Say(decimal register, CardBatchTotals processor)
    {
        ArgumentNullException.ThrowIfNull(processor);
        string batches = Batches(processor);
        string text = string.Create(CultureInfo.InvariantCulture, $"{Money.Format(register)} on this register's card terminal, {Money.Format(processor.Total)} in the processor's {batches} ({processor.Count} {(processor.Count == 1 ? "card" : "cards")})");
        // Positive means the processor holds more, e.g. batch 210.00 against register 200.00 gives
        // 10.00.
        decimal difference = processor.Total - register;
        return difference != 0m
            ? $"The card batch does NOT match: {text} - {Money.Format(Math.Abs(difference))} {(difference > 0 ? "more in the processor's batch" : "more on the register")}. " +
              "Look for a card taken on the terminal without the register, a tip or tax the terminal added, an unresolved card attempt, or a sale paid on another day's batch."
            : $"The card batch matches: {text}.";
    }
}
