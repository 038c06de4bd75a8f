using System.Globalization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A closing Z report was taken - from that moment it locks the sales it reported: those of its register, rung on
/// its day and completed at or before it was taken, and only the cashier's own when it is one cashier's report.
/// A close is taken once.
/// </summary>
/// <param name="Id">The report</param>
/// <param name="Register">Which register rang the closing</param>
/// <param name="Day">The day it closes</param>
/// <param name="CashierId">Whose count this is for - <c>null</c> for every cashier of the register</param>
/// <param name="Name">The name it was taken in - the cashier's own or someone else's</param>
/// <param name="StationName">The station's name, as printed</param>
/// <param name="TakenAt">When - it locks the sales completed at or before this</param>
public sealed record ZReportTaken(
    Guid Id,
    int Register,
    DateOnly Day,
    string? CashierId,
    string Name,
    string StationName,
    DateTimeOffset TakenAt)
{
    /// <summary>The longest name</summary>
    public const int MaxNameLength = 40;

    /// <summary>Its place among the shop's permanent entries</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public EntryOrder? Order { get; init; }

    /// <summary>Equal when everything but <see cref="Order"/> is</summary>
    public bool Equals(ZReportTaken? other) =>
        other is not null
        && Id == other.Id
        && Register == other.Register
        && Day == other.Day
        && CashierId == other.CashierId
        && Name == other.Name
        && StationName == other.StationName
        && TakenAt == other.TakenAt;

    /// <summary>
    /// Hashes a subset of the fields Equals compares, which keeps equal reports hashing equal;
    /// Order is left out as in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Register, Day, TakenAt);

    /// <summary>Whether <paramref name="sale"/> was reported on this very Z report - it locks then</summary>
    public bool Locks(CompletedSale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // The register comes from the invoice number, and the day is the day rung, so a sale
        // completed after midnight still belongs to the day it was rung on.
        return sale.Number.Register == Register
               && sale.RungOn == Day
               && sale.CompletedAt <= TakenAt
               && (CashierId is null || string.Equals(sale.Cashier?.Id, CashierId, StringComparison.Ordinal));
    }

    /// <summary>Whether it is a close someone is about to make again</summary>
    public bool SameCloseAs(int register, DateOnly day, string? cashierId) =>
        Register == register && Day == day && string.Equals(CashierId, cashierId, StringComparison.Ordinal);

    /// <summary>The review, by whose count and for what</summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture,
                      $"{Name}'s Z report for register {Register} on {Day:ddd d MMM yyyy}, taken {TakenAt.ToLocalTime():h:mm tt}");

    /// <summary>The report that locked <paramref name="sale"/>, <c>null</c> when none did - the earliest taken</summary>
    public static ZReportTaken? LockOf(CompletedSale sale, IEnumerable<ZReportTaken> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        // Several reports can lock one sale (a cashier's close and the register's); the earliest
        // taken is the one named.
        return taken.Where(z => z.Locks(sale)).OrderBy(z => z.TakenAt).FirstOrDefault();
    }

    /// <summary>
    /// The message a correction is refused with when a Z report has locked the sale, <c>null</c> when none has.
    /// </summary>
    public static string? LockedProblem(CompletedSale sale, IEnumerable<ZReportTaken> taken) =>
        LockOf(sale, taken) is { } report
            ? $"{report.Describe()}, locked this sale: it can no longer be corrected or edited. A return is still allowed."
            : null;

    /// <summary>
    /// The message a close is refused with when one already stands for it, when there is no name to take it in
    /// or when the name is too long, <c>null</c> when it may be taken.
    /// </summary>
    public static string? TakeProblem(
        int register,
        DateOnly day,
        string? cashierId,
        string name,
        IEnumerable<ZReportTaken> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        // Whether a close already stands compares the cashier id exactly, so a cashier's close and
        // the register's whole close for the same day are separate and both allowed.
        if (taken.FirstOrDefault(z => z.SameCloseAs(register, day, cashierId)) is { } existing)
        {
            return $"{existing.Describe()}. A Z report is taken once.";
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return "Type who ran this register - the Z report is taken in their name.";
        }

        // The length limit applies to the trimmed name, so surrounding spaces do not count against
        // the 40.
        return name.Trim().Length <= MaxNameLength
            ? null
            : $"A name holds at most {MaxNameLength} characters.";
    }
}
