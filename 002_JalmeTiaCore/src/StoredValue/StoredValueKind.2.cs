namespace JalmeTia.Core.StoredValue;

/// <summary>
/// Gift cards and store credit both hold a stored value.
/// </summary>
public enum StoredValueKind
{
    GiftCard,
    StoreCredit
}
