namespace JalmeTia.Devices.Payments;

/// <summary>
/// One row of the terminal's own totals: what it says it sold and gave back
/// for one card brand in the batch being closed.
/// </summary>
/// <param name="Application">The card brand, as the terminal names it.</param>
/// <param name="Count">The movements.</param>
/// <param name="Sales">The value sold.</param>
/// <param name="Returns">The value given back.</param>
/// <param name="Voids">The value cancelled before the batch closed.</param>
/// <param name="Total">What the batch says it owes for this brand, net of fees.</param>
/// <param name="Auths">The value held but not yet taken, where the terminal kept it apart.</param>
public sealed record CardTerminalSummaryLine(
    string? Application,
    int? Count,
    decimal? Sales,
    decimal? Returns,
    decimal? Voids,
    decimal? Total,
    decimal? Auths = null);

/// <summary>
/// What a card terminal says it totalled before it closed its batch,
/// read off the terminal itself.
/// </summary>
/// <param name="Closed">Whether the batch closed, and cleared the slips out of it.</param>
/// <param name="Message">The terminal's own account of what happened.</param>
/// <param name="BatchNumber">The batch the totals are of, for the report.</param>
/// <param name="Count">The movements in it, where the terminal says.</param>
/// <param name="Total">What the batch says it owes, net of fees, where the terminal says.</param>
public sealed record CardBatchClose(
    bool Closed,
    string Message,
    string? BatchNumber = null,
    int? Count = null,
    decimal? Total = null);

/// <summary>
/// What a card terminal says its open totals stood at: the shift's card
/// takings without closing the batch.
/// </summary>
/// <param name="Batches">The batches the totals added up across, which may be more than one.</param>
/// <param name="Count">The net movements.</param>
/// <param name="Total">The net sales.</param>
/// <param name="Fees">The fees off the gross.</param>
public sealed record CardBatchTotals(
    IReadOnlyList<string> Batches,
    int Count,
    decimal Total,
    decimal Fees);
