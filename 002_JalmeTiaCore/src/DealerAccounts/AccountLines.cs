namespace JalmeTia.Core.DealerAccounts;

/// <summary>What a line on a dealer's account is.</summary>
public enum AccountLineKind
{
    /// <summary>
    /// Rent, late fees and card fees are charges to the dealer; the Credit and Payment kinds go the
    /// other way.
    /// </summary>
    RentCharge,
    LateFee,
    CardFeeCharge,
    Charge,
    Credit,
    /// <summary>
    /// A deposit is held first, then either returned or applied against the account.
    /// </summary>
    DepositHeld,
    DepositReturned,
    DepositApplied,
    Payment,
    /// <summary>
    /// The settlement kinds are the deduction and the payout lines of a dealer's settlement.
    /// </summary>
    SettlementDeduction,
    SettlementPayout,
    Advance,
    /// <summary>A line that negates another it was matched against.</summary>
    MatchNegation
}

/// <summary>How rent for part of a month is charged.</summary>
public enum RentProration
{
    /// <summary>
    /// ByDays charges the part month by days, FullMonth charges the whole month, and None charges
    /// nothing.
    /// </summary>
    ByDays,
    FullMonth,
    None
}
