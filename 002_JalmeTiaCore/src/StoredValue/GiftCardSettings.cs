using System.Globalization;

namespace JalmeTia.Core.StoredValue;

/// <summary>
/// The company's gift card rules: whether gift cards are sold, the smallest and largest face
/// value a card may be issued for, and whether the cards carry preprinted codes.
/// </summary>
public sealed record GiftCardSettings(
	bool On = true,
	decimal Minimum = 5m,
	decimal Maximum = 500m,
	bool PreprintedCodes = true)
{
	/// <summary>Why a face value is refused, in the till's words — null if it is allowed.</summary>
	public string? AmountProblem(decimal amount)
	{
		// A value with more places than Money.Round keeps is refused before the range check, so
		// 5.005 gets the cents message, not the range one.
		if (amount != Money.Round(amount)) return "Type an amount in dollars and cents.";
		// Both limits are inclusive: with the defaults, 5 and 500 pass, 4.99 and 500.01 do not.
		return amount < Minimum || amount > Maximum
			? string.Create(CultureInfo.InvariantCulture, $"A gift card is from {Money.Format(Minimum)} to {Money.Format(Maximum)}.")
			: null;
	}
}
