namespace JalmeTia.Core.Store;

/// <summary>How far a line's discount may go.</summary>
public enum LineDiscountMode
{
    /// <summary>
    /// Disabled turns off line discounts.
    /// </summary>
    Both,
    PercentOnly,
    DollarsOnly,
    Disabled
}

/// <summary>The fields of an item that can be changed after the item has been scanned.</summary>
public enum LineField
{
    /// <summary>The classification.</summary>
    Type,

    /// <summary>The dealer.</summary>
    Dealer,

    /// <summary>The inventory number.</summary>
    InventoryNumber
}

/// <summary>How far a discount on the whole sale may go.</summary>
public enum StoreDiscountMode
{
    /// <summary>
    /// Off turns off discounts on the whole sale.
    /// </summary>
    Both,
    PercentOnly,
    DollarsOnly,
    Off
}
