using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data;

/// <summary>A payment against a stored-value card or credit (15, 63) whose balance does not
/// cover the amount asked. The account is the card or credit that was refused.
/// </summary>
public sealed class StoredValueShortException : InvalidOperationException
{
    public StoredValueShortException(StoredValueRef account, decimal asked, decimal balance)
        : base(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{account.Label} holds {balance:0.00}, less than the {asked:0.00} asked of it. Nothing was recorded."))
    {
        Account = account;
        Asked = asked;
        Balance = balance;
    }

    public StoredValueRef Account { get; }
    public decimal Asked { get; }
    /// <summary>
    /// Asked and Balance hold the two amounts compared when the payment was refused.
    /// </summary>
    public decimal Balance { get; }
}
