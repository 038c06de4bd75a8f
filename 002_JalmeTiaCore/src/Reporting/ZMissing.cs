namespace JalmeTia.Core.Reporting;


/// <summary>
/// A register that was left without a Z report, with the cashier it stands under, if any.
/// </summary>
public sealed record ZMissing(
    int Register,
    string StationName,
    string? CashierId,
    string? CashierName)
{
    /// <summary>A one-line description of the missing Z, naming the cashier when there is one.</summary>
    public string Describe() => CashierId is null
        ? $"{StationName}: no Z report taken"
        : $"{StationName}: {CashierName}'s Z report";
}
