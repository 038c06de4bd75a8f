using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The changes log's record of the shared store settings changing, one section at a time: that section's
/// finished JSON object. A section's own object, not a diff: the whole section is one unit, written whole
/// when it changes, and a second station folds the unit it holds into its own settings, leaving the
/// sections it never heard of where they are.
/// </summary>
internal sealed record SettingsSectionPayload(
    /// <summary>Which section of the shared settings this is - "receipt", "tax", and so on</summary>
    string Section,
    /// <summary>The section as its own JSON object</summary>
    JsonElement Value)
    : IAuthoredPayload
{
    /// <summary>The operator who made the change; left out of the JSON when unset</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    /// <summary>Whether the change was made with the admin PIN entered; left out of the JSON when false</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    /// <summary>
    /// The section's payload version: 2 for a tax section whose object carries a "stamp" object, 1 for
    /// every other value.
    /// </summary>
    [JsonIgnore]
    public int Schema =>
        Section == StoreSections.Tax
            && Value.ValueKind == JsonValueKind.Object
            && Value.TryGetProperty("stamp", out var stamp)
            && stamp.ValueKind == JsonValueKind.Object
                ? 2
                : 1;

    /// <summary>
    /// The outgoing payload for one StoreSettings section: the section's object, serialized with the
    /// payload options, with the receipt's words, the receipt look's text and font, and the card fee and
    /// cash discount names scrubbed first.
    /// </summary>
    /// <param name="settings">The store's settings as this station holds them now</param>
    /// <param name="section">Which section to carry</param>
    public static SettingsSectionPayload From(StoreSettings settings, string section)
    {
        // The part is the record type the section maps to; each scrubbed case below keeps that
        // same type, so the JSON shape a receiving station reads back does not change.
        var part = StoreSections.Part(settings, section);
        switch (part)
        {
            // The receipt part is rebuilt whole rather than copied with changes, so all three of
            // its texts pass through the scrub.
            case ReceiptPart receipt:
                // StoreName, ReceiptFooter and the address print on the receipt
                part = new ReceiptPart(PayloadJson.Scrub(receipt.StoreName), PayloadJson.Scrub(receipt.ReceiptFooter), PayloadJson.Scrub(receipt.Address));
                break;
            // FontFamily may be unset, so it goes through the null-keeping scrub while TextAbove
            // always gets a text back.
            case ReceiptLook look:
                // TextAbove and FontFamily print on the receipt
                part = look with { TextAbove = PayloadJson.Scrub(look.TextAbove), FontFamily = PayloadJson.ScrubOrNull(look.FontFamily) };
                break;
            // Only the text is scrubbed; numeric values go out as they are.
            case ShopCardFees fees:
                // the charge's Name is its own text; the count and the amount are numeric and exact
                part = fees with { Name = PayloadJson.Scrub(fees.Name) };
                break;
            case ShopCashDiscount cash:
                // the charge's Name is scrubbed the same way
                part = cash with { Name = PayloadJson.Scrub(cash.Name) };
                break;
        }

        // Serializing by the runtime type, not the declared one, keeps every property of the
        // section's own record in the object.
        return new SettingsSectionPayload(section, JsonSerializer.SerializeToElement(part, part.GetType(), PayloadJson.Options));
    }

    /// <summary>
    /// The store's settings with this section replacing what it held; a section whose value reads back as
    /// nothing, or a section this station doesn't know, leaves them as they were.
    /// </summary>
    /// <param name="into">This station's settings as held now</param>
    public StoreSettings Over(StoreSettings into) =>
        Section switch
        {
            StoreSections.Receipt =>
                JsonSerializer.Deserialize<ReceiptPart>(Value, PayloadJson.Options) is { } receipt
                    ? into with { StoreName = receipt.StoreName, ReceiptFooter = receipt.ReceiptFooter, Address = receipt.Address ?? string.Empty }
                    : into,
            StoreSections.ReceiptLook => ReceiptLookOver(into),
            StoreSections.Tax => into with { Tax = JsonSerializer.Deserialize<TaxSettings>(Value, PayloadJson.Options) ?? into.Tax },
            StoreSections.DealerAccounts =>
                JsonSerializer.Deserialize<DealerAccountsPart>(Value, PayloadJson.Options) is { } accounts
                    ? into with
                    {
                        CommissionPercent = accounts.CommissionPercent,
                        PerDealerCommission = accounts.PerDealerCommission,
                        DealerAccounts = accounts.DealerAccounts,
                    }
                    : into,
            StoreSections.CardFees => CardFeesOver(into),
            StoreSections.CashDiscount => CashDiscountOver(into),
            StoreSections.Features =>
                JsonSerializer.Deserialize<FeaturesPart>(Value, PayloadJson.Options) is { } features
                    ? into with
                    {
                        AllowStoreDiscounts = features.AllowStoreDiscounts,
                        StoreDiscountChoice = features.StoreDiscountChoice,
                        AllowReturns = features.AllowReturns,
                        GiftCards = features.GiftCards,
                        AllowStoreCredit = features.AllowStoreCredit,
                        Layaways = features.Layaways,
                        LineFields = features.LineFields ?? LineFieldSettings.Default,
                    }
                    : into,
            StoreSections.Security => into with { Security = JsonSerializer.Deserialize<SecuritySettings>(Value, PayloadJson.Options) ?? into.Security },
            StoreSections.Backup => into with { Backup = JsonSerializer.Deserialize<BackupSettings>(Value, PayloadJson.Options) ?? into.Backup },
            StoreSections.ItemTypes =>
                JsonSerializer.Deserialize<ItemTypesPart>(Value, PayloadJson.Options) is { } itemTypes
                    ? into with { DefaultItemType = itemTypes.DefaultType }
                    : into,
            StoreSections.Email => into with { Email = JsonSerializer.Deserialize<JalmeTia.Core.Email.EmailSettings>(Value, PayloadJson.Options) ?? into.Email },
            StoreSections.VendorPortal => into with { VendorPortal = JsonSerializer.Deserialize<JalmeTia.Core.VendorPortal.VendorPortalSettings>(Value, PayloadJson.Options) ?? into.VendorPortal },
            StoreSections.TimeClock => into with { TimeClock = JsonSerializer.Deserialize<JalmeTia.Core.TimeClock.TimeClockSettings>(Value, PayloadJson.Options) ?? into.TimeClock },
            StoreSections.DayClose => into with { DayClose = JsonSerializer.Deserialize<DayCloseSettings>(Value, PayloadJson.Options) ?? into.DayClose },
            StoreSections.SaleVoids => into with { SaleVoids = JsonSerializer.Deserialize<SaleVoidSettings>(Value, PayloadJson.Options) ?? into.SaleVoids },
            _ => into,
        };

    /// <summary>The card fees this station uses at pay time: a value whose Problem names a fault is left out and logged, and the settings stay as they were</summary>
    private StoreSettings CardFeesOver(StoreSettings into)
    {
        // A JSON null reads back as null here, and the station keeps the card fees it already had.
        var fees = JsonSerializer.Deserialize<ShopCardFees>(Value, PayloadJson.Options);
        if (fees is null)
        {
            return into;
        }
        // The fees are checked after they are read, so a value that parses but is not valid never
        // reaches the settings.
        var trouble = fees.Problem;
        if (trouble is not null)
        {
            // a charge that doesn't pass is left out - no sale is refused over a setting's value - so say it
            LogReaders.LeftOut("The card fees setting as saved", "left out - no card fee is charged until it is saved again", trouble);
            // The existing card fees stay in place, and the sale goes on without refusing.
            return into;
        }
        return into with { CardFees = fees };
    }

    /// <summary>The cash discount this station uses at pay time: a value whose Problem names a fault is left out and logged, the same as <see cref="CardFeesOver"/></summary>
    private StoreSettings CashDiscountOver(StoreSettings into)
    {
        // A JSON null reads back as null, and the station's cash discount is left as it was.
        var discount = JsonSerializer.Deserialize<ShopCashDiscount>(Value, PayloadJson.Options);
        if (discount is null)
        {
            return into;
        }
        // The discount is checked the same way as the card fees, so neither is applied with a
        // fault in it.
        var trouble = discount.Problem;
        if (trouble is not null)
        {
            // the log is where the operator looks for why a sale gave no discount
            LogReaders.LeftOut("The cash discount setting as saved", "left out - no cash discount is given until it is saved again", trouble);
            return into;
        }
        return into with { CashDiscount = discount };
    }

    /// <summary>The receipt's look this station prints with - a logo whose Problem names a fault is dropped and logged, the rest left as saved</summary>
    private StoreSettings ReceiptLookOver(StoreSettings into)
    {
        // A JSON null leaves the current look in place.
        var look = JsonSerializer.Deserialize<ReceiptLook>(Value, PayloadJson.Options);
        if (look is null)
        {
            return into;
        }
        // Only the logo carries a Problem, so a look without a logo is never checked or logged.
        var trouble = look.Logo?.Problem;
        if (trouble is not null)
        {
            LogReaders.LeftOut("The receipt's logo as saved", "left out - receipts print without a logo until one is chosen again", trouble);
            // Only the logo is dropped; the text and font in the same section still apply.
            look = look with { Logo = null };
        }
        return into with { ReceiptLook = look };
    }
}
