using JalmeTia.Core.Backup;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.TimeClock;
using JalmeTia.Core.Tax;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Core.Store;

/// <summary>The &quot;Features&quot; part of the store settings: discount, returns,
/// gift-card, store-credit, layaway and line-field policy.</summary>
public sealed record FeaturesPart(
    bool AllowStoreDiscounts,
    bool AllowReturns,
    GiftCardSettings GiftCards,
    bool AllowStoreCredit,
    LayawaySettings Layaways,
    LineFieldSettings? LineFields = null,
    StoreDiscountMode? StoreDiscountChoice = null);

/// <summary>The store-wide settings singleton. An empty <c>Address</c> means
/// &quot;no mailing address&quot;.</summary>
public sealed record StoreSettings(
    string StoreName,
    string ReceiptFooter,
    TaxSettings Tax,
    decimal CommissionPercent = 0m,
    bool AllowStoreDiscounts = false)
{
    /// <summary>
    /// Security settings start from SecuritySettings.Default, so a settings object built only from
    /// the constructor always carries a non-null security policy. The same holds for every other
    /// sub-settings property here that has an initializer. Callers can therefore read them without
    /// null checks, and a deserialized payload that omits a section keeps its default. The
    /// exception is StoreDiscountChoice, which stays null until a mode is set. DefaultItemType also
    /// stays null until assigned. The gift-card and layaway defaults are built inline from literal
    /// values rather than a named default, so changing them here changes what every new store
    /// starts with.
    /// </summary>
    public SecuritySettings Security { get; init; } = SecuritySettings.Default;

    /// <summary>Whether returns are allowed.</summary>
    public bool AllowReturns { get; init; }

    /// <summary>Optional per-line custom fields. Always present;
    /// <see cref="LineFieldSettings.Mode"/> = Off is the "no fields" state.</summary>
    public LineFieldSettings LineFields { get; init; } = LineFieldSettings.Default;

    /// <summary>Registered-dealer accounts settings.</summary>
    public DealerAccountSettings DealerAccounts { get; init; } = DealerAccountSettings.Default;

    /// <summary>Gift-card policy.</summary>
    public GiftCardSettings GiftCards { get; init; } =
        new(true, 5.00m, 500.00m, true);

    /// <summary>Store-credit policy.</summary>
    public bool AllowStoreCredit { get; init; }

    /// <summary>Layaway policy.</summary>
    public LayawaySettings Layaways { get; init; } =
        new(false, 20.00m, 60, LayawayCancelPolicy.Refund, 10.00m);

    /// <summary>Store address printed on receipts and the Settings pane. An empty /
    /// whitespace-only value means &quot;no mailing address&quot;. Multi-line input
    /// (a <c>\n</c> separator) renders one receipt line per address line.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Backup schedule settings.</summary>
    public BackupSettings Backup { get; init; } = BackupSettings.Default;

    /// <summary>Email settings. No password here — the passphrase lives in the
    /// consuming app's secret store.</summary>
    public EmailSettings Email { get; init; } = EmailSettings.Default;

    /// <summary>Store-wide default item class applied to newly created items.
    /// Null means the Regular structural default. Per-item assignment wins over
    /// this default.</summary>
    public Guid? DefaultItemType { get; init; }

    /// <summary>Vendor-portal settings.</summary>
    public VendorPortalSettings VendorPortal { get; init; } = VendorPortalSettings.Default;

    /// <summary>Shop-side per-card-type fees.</summary>
    public ShopCardFees CardFees { get; init; } = ShopCardFees.None;

    /// <summary>Whole-ticket cash discount settings. Off (no discount) by default.</summary>
    public ShopCashDiscount CashDiscount { get; init; } = ShopCashDiscount.None;

    /// <summary>Shop-wide time clock policy.</summary>
    public TimeClockSettings TimeClock { get; init; } = TimeClockSettings.Default;

    /// <summary>Receipt cosmetic look. Structural default = the plain rendering.</summary>
    public ReceiptLook ReceiptLook { get; init; } = ReceiptLook.Default;

    /// <summary>Day Close settings. Structural default = Off.</summary>
    public DayCloseSettings DayClose { get; init; } = DayCloseSettings.Default;

    /// <summary>Sale-void policy. Structural default = Off.</summary>
    public SaleVoidSettings SaleVoids { get; init; } = SaleVoidSettings.Default;

    /// <summary>The configured discount choice. Null = not yet chosen, in which case
    /// <see cref="StoreDiscount"/> derives the mode from <see cref="AllowStoreDiscounts"/>.</summary>
    public StoreDiscountMode? StoreDiscountChoice { get; init; }

    /// <summary>The effective discount mode. <see cref="AllowStoreDiscounts"/> false is
    /// Off; otherwise the configured choice when it is set and not Off, else
    /// <see cref="StoreDiscountMode.Both"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public StoreDiscountMode StoreDiscount => !AllowStoreDiscounts
        ? StoreDiscountMode.Off
        : StoreDiscountChoice is { } choice && choice != StoreDiscountMode.Off
            ? choice
            : StoreDiscountMode.Both;

    /// <summary>Sets the discount mode, keeping <see cref="AllowStoreDiscounts"/>
    /// coupled — Off closes the gate, any other mode opens it.</summary>
    public StoreSettings WithStoreDiscount(StoreDiscountMode mode) =>
        this with
        {
            StoreDiscountChoice = mode,
            AllowStoreDiscounts = mode != StoreDiscountMode.Off,
        };

    /// <summary>Per-dealer-commission mode. Off (default) keeps every sale's
    /// commission at the store rate.</summary>
    public bool PerDealerCommission { get; init; }

    /// <summary>The commission rule built from <see cref="CommissionPercent"/> and
    /// <see cref="PerDealerCommission"/>.</summary>
    public CommissionRule Commission =>
        new(CommissionPercent, PerDealerCommission);

    /// <summary>The configured address as discrete non-blank print lines. Lines
    /// are split on <c>\n</c>; each line is trimmed and blanks dropped. An empty
    /// <see cref="Address"/> yields no lines.</summary>
    public IReadOnlyList<string> AddressLines =>
        Address.Split('\n', StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();
}
