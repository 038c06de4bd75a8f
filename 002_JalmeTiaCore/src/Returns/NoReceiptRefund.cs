namespace JalmeTia.Core.Returns;

/// <summary>How a return without a receipt is paid back.</summary>
public enum NoReceiptRefund
{
    /// <summary>
    /// The two ways a return without a receipt can be paid back.
    /// </summary>
    Cash,
    StoreCredit
}
