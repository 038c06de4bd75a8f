/*
 * Immutable record for one stored-value movement; positional data comes through the constructor,
 * and the extra flags and count are set afterwards in object initializers.
 */
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.StoredValue;

/// <summary>
/// One movement of stored-value money on an account.
/// </summary>
public sealed record StoredValueMove(
    StoredValueRef         Account,
    decimal                Amount,
    DateTimeOffset         At,
    string                 StationName,
    string                 What,
    InvoiceNumber?         Invoice
                                       )
{
    /// <summary>
    /// Each of these flags stays false unless an object initializer sets it.
    /// </summary>
    public bool Sold      { get; init; }
    public bool BroughtIn { get; init; }
    public bool Reloaded  { get; init; }
    /// <summary>
    /// Stays null unless set.
    /// </summary>
    public int? Seen      { get; init; }
}
