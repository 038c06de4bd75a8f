namespace JalmeTia.Devices.Payments;

/// <summary>What is done with a partial approval.</summary>
public enum PartialApprovalRule
{
    /// <summary>A partial approval is not taken.</summary>
    Never,
    /// <summary>The approved part is voided.</summary>
    Voided,
    /// <summary>The approved part is kept.</summary>
    Kept,
}
