using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.StoredValue;

/// <summary>Which kind of stored-value account.</summary>
public enum StoredValueKind
{
    /// <summary>A gift card.</summary>
    GiftCard,

    /// <summary>A customer's store credit: <c>sc:{number}</c>, one account per card.</summary>
    StoreCredit
}

/// <summary>Which account an adjustment belongs to.</summary>
public sealed record StoredValueRef(StoredValueKind Kind, string AccountId, string Label)
{
    /// <summary>A customer's, whose account is <c>sc:{number}</c> and whose label is
    /// "Store credit, " followed by the customer's name.</summary>
    public static StoredValueRef ForCustomer(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        // The id is trimmed so that " 042" and "042" open the same account, "sc:042", and
        // CustomerNumber gives back "042". The name is used as given, so two refs for one customer
        // can match on AccountId yet differ in Label.
        return new StoredValueRef(
            StoredValueKind.StoreCredit,
            "sc:" + customer.Id.Trim(),
            "Store credit, " + customer.Name);
    }

    /// <summary>The card number out of <c>sc:{number}</c> (the whole account id when it lacks the
    /// prefix), or <c>null</c> for an account that is not store credit.</summary>
    public string? CustomerNumber =>
        Kind != StoredValueKind.StoreCredit ? null
        : AccountId.StartsWith("sc:", StringComparison.Ordinal) ? AccountId["sc:".Length..]
        : AccountId;

    /// <summary>How an account is shown in a log: the card number where there is one, so it is
    /// not confused with the owner's name in the label; otherwise the label.</summary>
    public string ForLog => CustomerNumber is { } card ? "Store credit " + card : Label;
}

/// <summary>Stored value sold across this counter.</summary>
public sealed record GiftCardSale(StoredValueRef Card, decimal Amount)
{
    /// <summary>Whether this adds to an existing card's account (a reload) rather than opening one.
    /// Not written when false, so a record without it reads as a plain sale.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Reload { get; init; }

    /// <summary>Not written when absent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Seen { get; init; }
}

/// <summary>A correction straight to a stored-value account. Amounts are as the ledger says them,
/// so a grant is positive and a debit negative.</summary>
public sealed record StoredValueAdjustment(
    Guid Id,
    StoredValueRef Account,
    decimal Amount,
    string Note,
    PostedBy By)
{
    /// <summary>Where this adjustment lands in the running order.</summary>
    public EntryOrder Order { get; init; }

    /// <summary>The day this counts on, when it is not the day it was entered. Not serialized.</summary>
    [JsonIgnore]
    public DateOnly? CountsOn { get; init; }

    /// <summary>The business day it belongs to: the day this was entered, unless
    /// <see cref="CountsOn"/> says another.</summary>
    public DateOnly Day => CountsOn ?? BusinessDate.Of(By.At);

    /// <summary>Whether the adjustment is marked as bringing goods in.</summary>
    public bool BroughtIn { get; init; }

    /// <summary>The key of the entry this one was made for, when there is one.</summary>
    public string? Key { get; init; }
}
