namespace JalmeTia.Core.Checks;

/// <summary>How two registers' check records clash.</summary>
public enum CheckCollisionKind
{
    /// <summary>Two <i>issues</i> of one number.</summary>
    NumberIssuedTwice,

    /// <summary>
    /// One check paid by two registers.
    /// </summary>
    PaidTwice,

    /// <summary>
    /// A number issued again after it was voided.
    /// </summary>
    IssuedAfterVoid,

    /// <summary>
    /// A printing that crosses a void of the same number.
    /// </summary>
    PrintedAcrossVoid
}
