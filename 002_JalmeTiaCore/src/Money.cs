using System.Globalization;

namespace JalmeTia.Core;

/// <summary>
/// Amounts of money: two decimals, a half rounded away from zero, written the same way on
/// every computer.
/// </summary>
public static class Money
{
    /// <summary>
    /// Every rounding and every formatted amount uses this one precision.
    /// </summary>
    public const int DecimalPlaces = 2;

    /// <summary>
    /// Away from zero, 2.345 rounds to 2.35 and -2.345 to -2.35, where banker's rounding would give
    /// 2.34.
    /// </summary>
    public static decimal Round(decimal amount) =>
        Math.Round(amount, DecimalPlaces, MidpointRounding.AwayFromZero);

    /// <summary>The given percent of an amount, rounded to money.</summary>
    public static decimal Percent(decimal amount, decimal percent) =>
        Round(amount * percent / 100m);

    /// <summary>
    /// Rounding before formatting gives "2.35" for 2.345, and the invariant culture always uses a
    /// point, never a comma.
    /// </summary>
    public static string Format(decimal amount) =>
        Round(amount).ToString("0.00", CultureInfo.InvariantCulture);
}
