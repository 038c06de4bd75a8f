using System.Globalization;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.DealerAccounts;

/// One stall the mall lets out every month.
public sealed record Booth(
    Guid Id,
    string Code,
    decimal MonthlyRent,
    string? Description = null,
    bool Active = true)
{
    /// <summary>
    /// Codes match ignoring case but not surrounding spaces; NormaliseCode also trims.
    /// </summary>
    public static readonly StringComparer CodeComparer = StringComparer.OrdinalIgnoreCase;

    public static string NormaliseCode(string code) =>
        (code ?? string.Empty).Trim().ToUpperInvariant();
}

/// One stretch a dealer held a booth for. MoveOut null is still there.
public sealed record BoothTenancy(
    Guid Id,
    Guid BoothId,
    string DealerCode,
    DateOnly MoveIn,
    DateOnly? MoveOut = null)
{
    /// <summary>
    /// Both ends count: a tenancy moving out on the 10th still covers the 10th.
    /// </summary>
    public bool Covers(DateOnly day) =>
        day >= MoveIn && (MoveOut is null || day <= MoveOut.Value);

    /// Days of this tenancy inside the month.
    public int DaysIn(BillingMonth month)
    {
        // Clamped to the month; a tenancy from 20 May to 5 June gives 12 days in May and 5 in
        // June.
        var from = MoveIn > month.First ? MoveIn : month.First;
        var to = MoveOut is { } out_ && out_ < month.Last ? out_ : month.Last;

        // A tenancy entirely outside the month gives 0.
        return to < from ? 0 : to.DayNumber - from.DayNumber + 1;
    }

    public string Dates =>
        MoveOut is { } out_ ? $"{Day(MoveIn)} to {Day(out_)}" : $"since {Day(MoveIn)}";

    public static string Day(DateOnly d) => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
}
