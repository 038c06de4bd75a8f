using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>
/// One choice for the tax-ID kind picker: the kind, or none, with the
/// label shown for it.
/// </summary>
public sealed record TaxIdKindChoice(TaxIdKind? Value, string Label);

/// <summary>One row on a dealer's booth board: the booth and what it was
/// agreed to rent at.</summary>
public sealed record DealerBoothRow(
    Guid RentalId,
    string Code,
    decimal MonthlyRent,
    DateOnly MoveIn,
    DateOnly? MoveOut)
{
    /// <summary>
    /// Formatting goes through BoothBoard.Amount rather than a local format string, so rent on this
    /// row reads the same as amounts elsewhere on the board.
    /// </summary>
    public string RentText => BoothBoard.Amount(MonthlyRent);

    /// <summary>
    /// Summary reuses this text and Note uses the same BoothTenancy.Day, so move-in and move-out
    /// dates always print alike.
    /// </summary>
    public string MoveInText => BoothTenancy.Day(MoveIn);

    /// <summary>The move-out date for a booth with one set, blank
    /// for one still on the books.</summary>
    public string Note => MoveOut is { } moved
        ? "moving out " + BoothTenancy.Day(moved)
        : string.Empty;

    /// <summary>The booth, its rent, its move-in date and any move-out
    /// note as one line.</summary>
    public string Summary =>
        $"Booth {Code}, {RentText} a month, moved in {MoveInText}" +
        (Note.Length > 0 ? ", " + Note : string.Empty);
}
