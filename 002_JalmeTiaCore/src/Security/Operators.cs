namespace JalmeTia.Core.Security;

/// <summary>Who is signed in at the register.</summary>
public interface ICashierSignIn
{
    /// <summary>
    /// When this is false the register runs without cashier logins.
    /// </summary>
    bool CashierLogins { get; }

    /// <summary>
    /// Returns false when nobody signs in.
    /// </summary>
    Task<bool> SignInAsync();

    void SignOut();

    /// <summary>
    /// The cashier signed in right now.
    /// </summary>
    Operator Cashier { get; }

    /// <summary>
    /// Carries on working as the operator given.
    /// </summary>
    void CarryOnAs(Operator who);
}

/// <summary>
/// The role a user is given.
/// </summary>
public enum UserRole
{
    Cashier,
    Admin
}

/// <summary>The guarded things a user can be allowed to do.</summary>
public enum Permission
{
    /// <summary>
    /// Each permission maps to an AccessKind for each operator.
    /// </summary>
    Settings,
    BackupRestore,
    DeactivateTerminal,
    Void,
    Correction,
    Refund,
    StoreDiscount,
    TaxOverride,
    DealerAccounts,
    DealerPayment,
    StoredValue,
    LayawayCancel,
    DealerChecks,
    Dealers,
    DealerTaxId,
    Registers,
    DrawerTest,
    EditSaleDetails,
    OpeningFloat,
    NoReceiptReturn,
    DollarDiscount,
    SyncConflicts,
    Customers,
    ReopenDay,
    VoidSale,
    /// <summary>Ringing a sale at the counter.</summary>
    Checkout
}

/// <summary>How checking a PIN ended.</summary>
public enum PinCheckOutcome
{
    /// <summary>
    /// Waiting and Locked come from too many wrong tries, not from whether this PIN is correct.
    /// </summary>
    Correct,
    Wrong,
    Waiting,
    Locked,
    NotSet,
    /// <summary>
    /// SharedPin means the PIN given is one another user has too.
    /// </summary>
    Unavailable,
    SharedPin
}

/// <summary>Where two registers' copies of a user differ.</summary>
public enum UserApartField
{
    /// <summary>
    /// LastAdmin marks a disagreement about who is the last admin.
    /// </summary>
    Name,
    SignIn,
    LastAdmin
}
