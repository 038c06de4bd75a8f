using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Backup;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Core.TimeClock;

namespace JalmeTia.Core.Store;

/// <summary>
/// The named parts of a company's settings — the one place they are named. Two copies
/// of a company's settings are compared part by part, and a save takes over from another
/// copy only the parts named to it.
/// </summary>
public static class StoreSections
{
    /// <summary>the store's name, address and receipt footer.</summary>
    public const string Receipt = "receipt";
    /// <summary>
    /// Each name here is also a key that Part, Take and Name match on, so a section added to one
    /// needs adding to all three and to All.
    /// </summary>
    public const string ReceiptLook = "receipt-look";
    public const string Tax = "tax";
    public const string DealerAccounts = "dealer-accounts";
    public const string Features = "features";
    public const string Security = "security";
    public const string Backup = "backup";
    public const string Email = "email";
    /// <summary>the company's own default item type.</summary>
    public const string ItemTypes = "item-types";
    public const string VendorPortal = "vendor-portal";
    /// <summary>the fee a company's cards cost it.</summary>
    public const string CardFees = "card-fees";
    /// <summary>the discount a company offers a customer who pays cash.</summary>
    public const string CashDiscount = "cash-discount";
    /// <summary>the company's own time-clock settings.</summary>
    public const string TimeClock = "time-clock";
    /// <summary>the End of Day lock.</summary>
    public const string DayClose = "day-close";
    /// <summary>the voiding of sales.</summary>
    public const string SaleVoids = "sale-voids";

    /// <summary>every named part, in the order they are compared.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Receipt, ReceiptLook, Tax, DealerAccounts, Features, CardFees, CashDiscount, Security, Backup, ItemTypes, Email, VendorPortal, TimeClock, DayClose, SaleVoids,
    ];

    /// <summary>How a part is written out to be compared: enums by name, amounts with their trailing zeros dropped.</summary>
    private static readonly JsonSerializerOptions Compare = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(), new SameAmount() },
    };

    /// <summary>Writes an amount with its trailing zeros dropped, so 5.0 and 5.00 compare alike.</summary>
    private sealed class SameAmount : JsonConverter<decimal>
    {
        /// <summary>
        /// Reading takes the number as written; only writing is changed, because these options are
        /// used to serialize for comparison.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetDecimal();

        /// <summary>
        /// Dividing by one written with 28 decimal places drops trailing zeros from the scale, so
        /// 5.00 is written as 5 and 5.0 and 5.00 serialize alike.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value / 1.0000000000000000000000000000m);
    }

    /// <summary>
    /// Each section's value is whatever Changed serializes; several loose settings are gathered
    /// into a small record so they compare as one part.
    /// </summary>
    public static object Part(StoreSettings settings, string section)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return section switch
        {
            Receipt => new ReceiptPart(settings.StoreName, settings.ReceiptFooter, settings.Address),
            ReceiptLook => settings.ReceiptLook,
            Tax => settings.Tax,
            DealerAccounts => new DealerAccountsPart(settings.CommissionPercent, settings.PerDealerCommission, settings.DealerAccounts),
            Features => new FeaturesPart(settings.AllowStoreDiscounts, settings.AllowReturns, settings.GiftCards, settings.AllowStoreCredit, settings.Layaways, settings.LineFields, settings.StoreDiscountChoice),
            SaleVoids => settings.SaleVoids,
            CardFees => settings.CardFees,
            CashDiscount => settings.CashDiscount,
            StoreSections.Security => settings.Security,
            StoreSections.Backup => settings.Backup,
            ItemTypes => new ItemTypesPart(settings.DefaultItemType),
            StoreSections.Email => settings.Email,
            VendorPortal => settings.VendorPortal,
            TimeClock => settings.TimeClock,
            DayClose => settings.DayClose,
            _ => throw new ArgumentOutOfRangeException(nameof(section), section, "Not a settings section."),
        };
    }

    /// <summary>
    /// The named parts that disagree between two copies of a company's settings — a
    /// disk out of step with what is on screen, or two devices that wrote at once.
    /// </summary>
    public static IReadOnlyList<string> Changed(StoreSettings before, StoreSettings after)
    {
        // Both copies must be given; a null one would have no parts to compare.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // Parts are tested in All's order, so the returned list keeps that order whatever order
        // they changed in.
        List<string> moved = new();
        // Two parts count as the same only when their serialized text matches exactly, so every
        // field inside a part, even one left off screen, can mark it changed.
        moved.AddRange(All.Where(s =>
            JsonSerializer.Serialize(Part(before, s), Compare) != JsonSerializer.Serialize(Part(after, s), Compare)));
        return moved.AsReadOnly();
    }

    /// <summary>
    /// <paramref name="into"/>, made like <paramref name="from"/> in the named parts and
    /// the same in everything else — what a save carries over when its part of the
    /// file has moved on since it was read, so another device's work in the other
    /// parts is kept rather than written back over.
    /// </summary>
    public static StoreSettings Take(StoreSettings into, StoreSettings from, IEnumerable<string> sections)
    {
        // Every argument is checked before the first section is copied.
        ArgumentNullException.ThrowIfNull(into);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(sections);
        // Each section builds a new copy from the last, so into itself is never changed and
        // unnamed sections keep into's values.
        StoreSettings result = into;
        // A section named twice is simply copied twice with the same result; an unknown name
        // throws partway through, and the partly built copy is then dropped.
        foreach (string section in sections)
            result = section switch
            {
                Receipt => result with { StoreName = from.StoreName, ReceiptFooter = from.ReceiptFooter, Address = from.Address },
                ReceiptLook => result with { ReceiptLook = from.ReceiptLook },
                Tax => result with { Tax = from.Tax },
                DealerAccounts => result with { CommissionPercent = from.CommissionPercent, PerDealerCommission = from.PerDealerCommission, DealerAccounts = from.DealerAccounts },
                Features => result with { AllowStoreDiscounts = from.AllowStoreDiscounts, StoreDiscountChoice = from.StoreDiscountChoice, AllowReturns = from.AllowReturns, GiftCards = from.GiftCards, AllowStoreCredit = from.AllowStoreCredit, Layaways = from.Layaways, LineFields = from.LineFields },
                SaleVoids => result with { SaleVoids = from.SaleVoids },
                CardFees => result with { CardFees = from.CardFees },
                CashDiscount => result with { CashDiscount = from.CashDiscount },
                StoreSections.Security => result with { Security = from.Security },
                StoreSections.Backup => result with { Backup = from.Backup },
                ItemTypes => result with { DefaultItemType = from.DefaultItemType },
                StoreSections.Email => result with { Email = from.Email },
                VendorPortal => result with { VendorPortal = from.VendorPortal },
                TimeClock => result with { TimeClock = from.TimeClock },
                DayClose => result with { DayClose = from.DayClose },
                _ => throw new ArgumentOutOfRangeException(nameof(sections), section, "Not a settings section."),
            };
        // With no sections named, into itself comes back.
        return result;
    }

    /// <summary>a section's name as it reads to an owner.</summary>
    public static string Name(string section) => section switch
    {
        Receipt => "the store's name, address and receipt footer",
        ReceiptLook => "the receipt's logo, font and text above the items",
        Tax => "the tax settings",
        DealerAccounts => "the vendor-account settings",
        Features => "the features settings",
        CardFees => "the card fees",
        SaleVoids => "the voiding of sales",
        CashDiscount => "the cash discount",
        StoreSections.Security => "the security settings",
        StoreSections.Backup => "the backup settings",
        ItemTypes => "the default type",
        StoreSections.Email => "the email settings",
        VendorPortal => "the vendor portal",
        TimeClock => "the time clock settings",
        DayClose => "the End of Day lock",
        _ => section,
    };
}

/// <summary>
/// The company's own name, street and printed receipt footer.
/// </summary>
public sealed record ReceiptPart(string StoreName, string ReceiptFooter, string Address = "");

/// <summary>
/// The default commission on what a vendor sells, whether each vendor has its own, and
/// the vendor-account settings.
/// </summary>
public sealed record DealerAccountsPart(decimal CommissionPercent, bool PerDealerCommission, DealerAccountSettings DealerAccounts);

/// <summary>The company's own default item type; null where it never picked one.</summary>
public sealed record ItemTypesPart(Guid? DefaultType);
