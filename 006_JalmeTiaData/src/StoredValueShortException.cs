using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data;

/// <summary>A payment against a stored-value card or credit (15, 63) whose balance does not
/// cover the amount asked. The account is the card or credit that was refused.
/// </summary>
public sealed class StoredValueShortException : InvalidOperationException
{
    public StoredValueRef Account { get; }
    public decimal Asked { get; }
    /// <summary>
    /// Asked and Balance hold the two amounts compared when the payment was refused.
    /// </summary>
    public decimal Balance { get; }
}
