using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// An over-return conflict a folded returns document raises (<see cref="SyncConflictException"/>): the
/// item line the returns took back more of than was sold - the line, its sold quantity and amount against
/// what earlier returns had already taken back.
/// </summary>
/// <param name="Original">The original's invoice number</param>
/// <param name="LineId">The over-returned line</param>
/// <param name="DealerCode">The dealer the line sold under</param>
/// <param name="Sold">The quantity the original sold</param>
/// <param name="Returned">The quantity returns had already taken back before the document folded in</param>
/// <param name="SoldAmount">What the line sold for</param>
/// <param name="ReturnedAmount">What earlier returns had already given back of it</param>
/// <param name="Returns">The returns that took it back</param>
public sealed record OverReturn(
    InvoiceNumber Original,
    Guid LineId,
    string DealerCode,
    int Sold,
    int Returned,
    decimal SoldAmount,
    decimal ReturnedAmount,
    IReadOnlyList<InvoiceNumber> Returns);
