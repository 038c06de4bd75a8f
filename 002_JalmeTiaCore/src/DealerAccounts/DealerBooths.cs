namespace JalmeTia.Core.DealerAccounts;

/// <summary>How many booths a dealer holds, and their monthly rent.</summary>
public sealed record DealerBooths(string DealerCode, int Booths, decimal MonthlyRent)
{
    /// <summary>
    /// "1 booth" is the only singular; 0 reads "0 booths".
    /// </summary>
    public override string ToString() => $"{Booths} booth{(Booths == 1 ? string.Empty : "s")}, {BoothBoard.Amount(MonthlyRent)}/month";
}
