namespace JalmeTia.Core.Corrections;

/// <summary>The details of a sale line that a correction can change.</summary>
public enum SaleDetail
{
    /// <summary>The line's description.</summary>
    Description,

    /// <summary>
    /// The dealer shown on the line; a change that moves money belongs to ReassignDealer, not to
    /// EditDetails.
    /// </summary>
    DealerField,

    /// <summary>The inventory number the line carries.</summary>
    InventoryNumber,

    /// <summary>How the line is classified.</summary>
    Type
}

/// <summary>What a correction does.</summary>
public enum CorrectionKind
{
    /// <summary>Puts a sale on the right vendor: the original is struck off that vendor's account and
    /// this one is credited in its place. The customer paid once, the books then agree with that.</summary>
    ReassignDealer,

    /// <summary>Fixes a detail only, accounts unmoved.</summary>
    EditDetails
}
