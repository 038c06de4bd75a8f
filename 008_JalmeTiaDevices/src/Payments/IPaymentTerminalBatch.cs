namespace JalmeTia.Devices.Payments;

/// <summary>Ending a processor's batch, and reading what the card terminal says it took.
/// </summary>
public interface IPaymentTerminalBatch
{
    /// <summary>
    /// This interface declares no default for CloseBatchAsync or BatchTotalsAsync, so every rail
    /// must supply both. Only the summary members fall back to "not supported".
    /// </summary>
    Task<CardBatchClose> CloseBatchAsync(CancellationToken cancellationToken = default);

    /// <summary>What the card terminal says it took over the day, and why when it
    /// cannot say.</summary>
    Task<(CardBatchTotals? Totals, string Reason)> BatchTotalsAsync(
        DateOnly day, bool askAgain = true, CancellationToken cancellationToken = default);

    /// <summary>Does this rail answer report requests at all?</summary>
    bool HasReports => false;

    /// <summary>Does this rail give the per-type summary <see cref="TerminalSummaryAsync"/>
    /// would ask for?</summary>
    bool HasSummary => false;

    /// <summary>What this rail's own summary says — <c>null</c> as a figure, with why,
    /// where <see cref="HasSummary"/> is <c>false</c>.</summary>
    Task<(CardTerminalSummary? Summary, string Reason)> TerminalSummaryAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<(CardTerminalSummary? Summary, string Reason)>(
            (null, "this card terminal gives no summary"));

    /// <summary>Does this rail drive a terminal the registers share, so that one register's
    /// <see cref="TerminalSummaryAsync"/> already counts another's traffic?</summary>
    bool SharedByRegisters => false;
}
