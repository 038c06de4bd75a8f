namespace JalmeTia.Core.Sync;

/// <summary>The kinds of clash found when registers' records meet.</summary>
public enum ConflictKind
{
    /// <summary>
    /// Each kind is one way two registers' merged records break a rule neither broke alone.
    /// </summary>
    OverReturn,
    CardOverRefund,
    BelowZero,
    ActivatedTwice,
    Layaway,
    PostedTwice,
    DepositPaidTwice,
    CheckNumber,
    EndOfDayTwice,
    JobTwice,
    VendorCode,
    BoothCode,
    ItemTypeCode,
    VendorSaleOverlap,
    RegisterNumber,
    /// <summary>
    /// The kinds named Twice are one event recorded by more than one register.
    /// </summary>
    InvoiceTwice,
    W9Answer,
    LoadedTwice,
    CardAttemptsApart,
    EditedApart,
    ChangeAnswer,
    UserChangedApart,
    UserChangeRefused,
    /// <summary>
    /// Kinds of a decision about a dealer's account: an opening balance entered late, the
    /// account's sums, an advance, and a balance set by hand.
    /// </summary>
    LateOpeningBalance,
    DealerArithmetic,
    DealerAdvance,
    BalanceSet
}

/// <summary>What a hold is kept on.</summary>
public enum HoldKind
{
    /// <summary>
    /// What a hold is kept on.
    /// </summary>
    StoredValue,
    Layaway,
    Invoice,
    VendorDeposit,
    VendorChecks
}

/// <summary>Why another register refused to sync.</summary>
public enum PeerRefusalReason
{
    /// <summary>
    /// Why another register would not sync.
    /// </summary>
    Retired,
    Revoked,
    NoLicence
}

/// <summary>
/// Choices offers options for starting over, and Join joins an existing shop.
/// </summary>
public enum StartOverWay
{
    Choices,
    Join
}
