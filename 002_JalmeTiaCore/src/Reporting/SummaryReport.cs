using JalmeTia.Core.Corrections;

namespace JalmeTia.Core.Reporting;

public sealed record SummaryRow(string Key, string Name)
{
    public int Items { get; init; }
    public decimal Sold { get; init; }
    public decimal Returned { get; init; }
    /// <summary>
    /// Returned is added, not subtracted, so returns are expected to be held as negative amounts.
    /// </summary>
    public decimal Net => Sold + Returned;
    /// <summary>
    /// How many corrections moved sales into or out of this row.
    /// </summary>
    public int CorrectionCount { get; init; }
    /// <summary>
    /// The short note that goes with <see cref="CorrectionCount"/> under the row; empty where it was not corrected.
    /// </summary>
    public string CorrectionNote => CorrectionCount == 0 ? string.Empty : CorrectionNotes.Includes(CorrectionCount);
}

/// <summary>
/// Both texts are trimmed and null reads as empty, so From and To can be compared without null
/// checks.
/// </summary>
public sealed record TypeMove(SaleCorrection Correction, string Description)
{
    /// <summary>The type that was wrong.</summary>
    public string From => (Correction.FromText ?? string.Empty).Trim();
    /// <summary>What it should have been, as the correction names it; may be empty.</summary>
    public string To => (Correction.ToText ?? string.Empty).Trim();
}
