using System.Globalization;
using JalmeTia.Core.Sales;
 
namespace JalmeTia.Core.Reporting;
 
/// <summary>How commission is worked out: a straight percent for everyone, or, with
/// <see cref="PerDealer"/>, each dealer's own rate where he has one. A report that doesn't
/// name the dealer gets the straight percent.</summary>
public sealed record CommissionRule(decimal Percent, bool PerDealer = false)
{
    public static CommissionRule None { get; } = new(0m, false);
 
    /// <summary>What a dealer is paid. <paramref name="dealer"/> is left out to get the straight rate.</summary>
    public decimal RateFor(Dealer? dealer)
    {
        // An own rate is used only when the rule is per-dealer and the dealer has a rate; a null
        // dealer or rate gets Percent.
        if (PerDealer && dealer?.CommissionPercent is { } own) return own;
        return Percent;
    }
 
    /// <summary>
    /// Accepts 0 to 100 with at most two decimals: 12.5 and 12.25 pass, 12.345 and 100.01 fail.
    /// </summary>
    public static bool IsRate(decimal rate) => rate is >= 0 and <= 100 && decimal.Round(rate, 2) == rate;
 
    /// <summary>What is wrong with the rule, or null when it can be used, so the
    /// edit can tell why a save was not allowed instead of leaving the button disabled.</summary>
    public string? Problem => IsRate(Percent)
        ? null
        : "The commission is a percent from 0 to 100, to two decimal places (for example 10 or 12.5).";
 
    /// <summary>A rate as it is shown, so the CSV and a letter head cannot read differently.</summary>
    public static string Text(decimal rate) => rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
