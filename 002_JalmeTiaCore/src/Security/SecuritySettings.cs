namespace JalmeTia.Core.Security;

/// <summary>
/// Who has to be signed in. Two switches the owner sets in Settings, nothing more:
///
///   - <see cref="CashierLogins"/>: when on, the per-till cashier name/PIN are required on every
///     register (nobody rings a sale without signing in). Off, the register is the station
///     ("Till 1") and anyone uses it.
///   - <see cref="AdminPinFor"/>: which <see cref="Choosable">choosable</see> permissions need the
///     admin PIN. The permissions in <see cref="AlwaysAdmin"/> always need it.
/// </summary>
public sealed record SecuritySettings(bool CashierLogins, IReadOnlyCollection<Permission> AdminPinFor)
{
    /// <summary>
    /// Permissions that always need an admin: not on for any cashier, not togglable -- because a
    /// cashier reaching one is money or a financial fact leaving the floor (vendor accounts and
    /// checks, store credit, a register being taken out of use), or a control a cashier should not
    /// pick. All of Settings too -- a cashier never needs to open it.
    /// </summary>
    public static IReadOnlyList<Permission> AlwaysAdmin { get; } =
    [
        Permission.Settings, Permission.BackupRestore, Permission.DeactivateTerminal,
        Permission.DealerAccounts, Permission.StoredValue, Permission.LayawayCancel,
        Permission.DealerChecks, Permission.DealerTaxId,
        Permission.Registers,
        Permission.OpeningFloat, Permission.NoReceiptReturn, Permission.DollarDiscount,
        Permission.SyncConflicts, Permission.ReopenDay, Permission.VoidSale,
    ];

    /// <summary>
    /// What the lists below choose among: the sales and stock floor's permissions, all of which a
    /// store decides for itself -- left out of <see cref="AdminPinFor"/>, anyone on the floor does
    /// one without the admin PIN. Everything else is <see cref="AlwaysAdmin"/>.
    /// </summary>
    public static IReadOnlyList<Permission> Choosable { get; } =
    [
        Permission.Void, Permission.Correction, Permission.Refund, Permission.StoreDiscount,
        Permission.TaxOverride, Permission.DealerPayment, Permission.Dealers, Permission.DrawerTest,
        Permission.EditSaleDetails, Permission.Customers,
    ];

    /// <summary>
    /// The choosable permissions as they stood before the later additions: when
    /// <see cref="Decided"/> is not set, only these follow <see cref="AdminPinFor"/>; the rest
    /// follow <see cref="Default"/>.
    /// </summary>
    public static IReadOnlyList<Permission> ChoosableBeforeDealers { get; } =
    [
        Permission.Void, Permission.Correction, Permission.Refund, Permission.StoreDiscount,
        Permission.TaxOverride, Permission.DealerPayment,
    ];

    /// <summary>
    /// The store that does not configure this: no cashier sign-in, and corrections, refunds,
    /// adding or editing vendors and customers, the cash drawer test and editing a finished sale's
    /// details need the admin. <see cref="Decided"/> is set to <see cref="Choosable"/>, so every
    /// choosable permission follows this list.
    /// </summary>
    public static SecuritySettings Default { get; } = new(false, [Permission.Correction, Permission.Refund, Permission.Dealers, Permission.DrawerTest, Permission.EditSaleDetails, Permission.Customers])
    {
        Decided = Choosable,
    };

    /// <summary>
    /// Whether <paramref name="permission"/> needs the admin PIN. A permission the store has
    /// <see cref="Decided">decided</see> follows <see cref="AdminPinFor"/>; every other permission
    /// keeps <see cref="Default"/>.
    /// </summary>
    public bool AdminPinNeededFor(Permission permission) =>
        (Decided ?? ChoosableBeforeDealers).Contains(permission) ? AdminPinFor.Contains(permission) : Default.AdminPinFor.Contains(permission);

    /// <summary>Whether the store uses one shared admin PIN.</summary>
    public bool OneSharedAdminPin { get; init; }

    /// <summary>
    /// After this many wrong admin PIN entries in a row, entry locks. A brake on guessing.
    /// </summary>
    public int LockAfterWrongPins { get; init; } = 10;

    /// <summary>
    /// The choosable permissions this store's administrator has decided; null until anyone
    /// chooses, and then only <see cref="ChoosableBeforeDealers"/> count as decided.
    /// </summary>
    public IReadOnlyCollection<Permission>? Decided { get; init; }

    /// <summary>What a permission is called when a person is told it needs the admin PIN.</summary>
    public static string Describe(Permission permission) => permission switch
    {
        Permission.Settings => "Settings",
        Permission.BackupRestore => "Backup and restore",
        Permission.DeactivateTerminal => "Deactivating this register",
        Permission.Void => "Cancelling a transaction (F8)",
        Permission.Correction => "Corrections (backdate, reassign a vendor)",
        Permission.EditSaleDetails => "Editing a finished sale's details (a line's description, Dealer field, Inventory # or Type)",
        Permission.Refund => "Refunds",
        Permission.StoreDiscount => "Store discount (F6)",
        Permission.TaxOverride => "Changing the tax rate for one invoice (F7)",
        Permission.DealerAccounts => "Vendor accounts (settlement, charges and credits, deposits, reversals)",
        Permission.DealerPayment => "Taking a vendor's payment (Alt-F6)",
        Permission.StoredValue => "Issuing store credit, changing a gift card's balance",
        Permission.LayawayCancel => "Cancelling a layaway",
        Permission.DealerChecks => "Vendor checks (printing, reprinting, voiding)",
        Permission.Dealers => "Adding or editing a vendor (F2 / F5 in the vendor lookup)",
        Permission.Customers => "Adding or editing a customer, including giving one a tax ID, which lets their sales be tax-exempt (F2 / F5 in the customer lookup)",
        Permission.DealerTaxId => "Seeing a vendor's full tax ID (SSN or EIN)",
        Permission.Registers => "Adding a register, taking one out of use or renaming one (Settings > Registers)",
        Permission.DrawerTest => "Opening the cash drawer from a device test (Settings > Devices)",
        Permission.OpeningFloat => "Changing an opening float already typed, or typing one for a day gone by",
        Permission.NoReceiptReturn => "A return with no receipt (no sale on record to return from)",
        Permission.DollarDiscount => "A discount in dollars, off a line or off the whole sale",
        Permission.SyncConflicts => "Deciding what to do about what crossed between the registers",
        Permission.ReopenDay => "Reopening a day End of Day has locked",
        Permission.VoidSale => "Voiding a finished sale (within 24 hours of it)",
        _ => permission.ToString(),
    };
}
