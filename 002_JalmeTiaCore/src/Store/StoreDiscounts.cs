namespace JalmeTia.Core.Store;

/// <summary>
/// Whether a sale discount can be given, and in which measure, given the company's mode —
/// <see cref="StoreDiscountMode"/> is set under Settings ▸ Features. Kept apart from the
/// screen so what a shift is refused is decided here, where a test can reach it.
/// </summary>
public static class StoreDiscounts
{
	/// <summary>A percent discount, off the whole sale or off one line.</summary>
	public static bool PercentAllowed(StoreDiscountMode mode) => mode is StoreDiscountMode.Both or StoreDiscountMode.PercentOnly;

	/// <summary>A dollar discount, off the whole sale or off one line.</summary>
	public static bool DollarsAllowed(StoreDiscountMode mode) => mode is StoreDiscountMode.Both or StoreDiscountMode.DollarsOnly;

	/// <summary>What a shift is refused in the company's mode, in the shop's words; null if it is allowed.</summary>
	/// <param name="inDollars">True when what was typed was dollars; otherwise a percent.</param>
	/// <param name="amount">What was typed — a percent of nothing is not refused in dollars-only mode, there is nothing to change.</param>
	public static string? Refusal(StoreDiscountMode mode, bool inDollars, decimal amount)
	{
		// Off refuses everything, even a zero amount; only the dollars-only check lets a zero
		// percent through, since it changes nothing.
		return mode switch
		{
			StoreDiscountMode.Off => "Store discounts are turned off for this company (Settings > Features).",
			StoreDiscountMode.PercentOnly when inDollars => "This company gives store discounts in percent only, not dollars. Type a percent.",
			StoreDiscountMode.DollarsOnly when !inDollars && amount != 0m => "This company gives store discounts in dollars only, not a percent. Type dollars with a $ first ($25).",
			_ => null,
		};
	}
}
