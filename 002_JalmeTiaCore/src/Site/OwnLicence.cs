namespace JalmeTia.Core.Site;

/// <summary>A seat's own licence, summed up for the till: where it stands, what is wrong with it, and how much of it is left.</summary>
/// <param name="Standing">Where the licence leaves the till.</param>
/// <param name="Problem">What is wrong with the licence, if anything.</param>
/// <param name="Licence">The licence that was read, if there is one.</param>
/// <param name="Seats">The seats the licence covers, when they are known.</param>
/// <param name="Left">How much of the licence is left, when that is known.</param>
public sealed record OwnLicence(LicenceStanding Standing, LicenceProblem Problem, Licence? Licence, SeatList? Seats, TimeSpan? Left)
{
    /// <summary>True while the till may sell.</summary>
    public bool MaySell => Standing == LicenceStanding.Selling;

    /// <summary>True while the till may sell but what is left of the licence is within <see cref="LicenceRule.WarnWithin"/>.</summary>
    public bool Warned => MaySell && Left is { } left && left <= LicenceRule.WarnWithin;
}
