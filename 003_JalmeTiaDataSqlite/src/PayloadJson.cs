using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.Sqlite;

/// How the program writes payloads to the log and reads them back: camel-case
/// names, enums as strings, no indentation.
internal static class PayloadJson
{
        /// Leaves out every property without a setter, so a payload is written
        /// with only the members it can be read back into.
        private static void StoredFieldsOnly(JsonTypeInfo info)
        {
                // Only object contracts have properties; collections and values pass through
                // untouched.
                if (info.Kind is not JsonTypeInfoKind.Object) return;
                // Runs backwards so that RemoveAt never shifts an index not yet visited.
                for (var i = info.Properties.Count - 1; i >= 0; i--)
                {
                        // An init accessor counts as a setter, so init-only members are still
                        // written. Computed get-only members, such as IsEmpty, are not.
                        if (info.Properties[i].Set is null)
                                info.Properties.RemoveAt(i);
                }
        }

        /// <summary>
        /// Web defaults also make reading case-insensitive and allow numbers given as strings.
        /// These options are shared everywhere, and they become read-only once first used.
        /// </summary>
        public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
        {
                Converters = { new JsonStringEnumConverter() },
                WriteIndented = false,
                TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
                {
                        Modifiers = { StoredFieldsOnly },
                },
        };

    /// Serialises a payload for the log.
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// Reads a payload back; one that is the JSON null is an error.
    public static T Read<T>(string json)
    {
        // The JSON literal null yields null here for a reference T, which the next line turns into
        // an error.
        var value = JsonSerializer.Deserialize<T>(json, Options);
        return value ?? throw new InvalidDataException(
            $"An entry's payload is empty where a {typeof(T).Name} was expected.");
    }

    /// Reads a payload back from its UTF-8 bytes.
    public static T Read<T>(ReadOnlySpan<byte> utf8)
    {
        var value = JsonSerializer.Deserialize<T>(utf8, Options);
        return value ?? throw new InvalidDataException(
            $"An entry's payload is empty where a {typeof(T).Name} was expected.");
    }

    /// Takes card numbers, gift-card codes and tax ids out of typed text.
    public static string Scrub(string text) =>
        TaxIdFilter.Redact(GiftCardCode.Redact(CardNumberFilter.Redact(text)));

    public static string? ScrubOrNull(string? text) =>
        text is null ? null : Scrub(text);

    /// Takes only card numbers and gift-card codes out of typed text.
    public static string? ScrubCardsOnly(string? text) =>
        text is null ? null : GiftCardCode.Redact(CardNumberFilter.Redact(text));

    /// <summary>
    /// The customer's third constructor argument is always passed as null, so it is never carried
    /// into a payload.
    /// </summary>
    public static Customer? Scrub(Customer? customer)
    {
        if (customer is null) return null;
        var onSale = customer.AsOnASale();
        // TaxIdShown goes through the card and gift-code filters only, so the tax-id filter does
        // not strip it.
        return new Customer(Scrub(onSale.Id), Scrub(onSale.Name), null, ScrubOrNull(onSale.Phone))
        {
            TaxIdShown = ScrubCardsOnly(onSale.TaxIdShown),
        };
    }

    /// <summary>
    /// Aliases skip the tax-id filter. Each alias keeps its position in the list.
    /// </summary>
    public static AliasList? ScrubAliases(AliasList? aliases) =>
        aliases is null ? null : AliasList.Of(aliases.Names.Select(ScrubCardsOnly), []);

    public static Operator? Scrub(Operator? op) =>
        op is null ? null : op with { Name = Scrub(op.Name) };

    /// <summary>
    /// Id and Code are kept as they are. SalesTaxLicense, like aliases, skips the tax-id filter.
    /// </summary>
    public static Dealer Scrub(Dealer dealer) => dealer with
    {
        Name = Scrub(dealer.Name),
        Booth = ScrubOrNull(dealer.Booth),
        AddressLine1 = ScrubOrNull(dealer.AddressLine1),
        AddressLine2 = ScrubOrNull(dealer.AddressLine2),
        City = ScrubOrNull(dealer.City),
        State = ScrubOrNull(dealer.State),
        Zip = ScrubOrNull(dealer.Zip),
        Phone = ScrubOrNull(dealer.Phone),
        Email = ScrubOrNull(dealer.Email),
        Notes = ScrubOrNull(dealer.Notes),
        Aliases = ScrubAliases(dealer.Aliases),
        Business = dealer.Business is { } business
            ? new DealerBusiness(
                ScrubOrNull(business.Name), ScrubOrNull(business.AddressLine1),
                ScrubOrNull(business.AddressLine2), ScrubOrNull(business.City),
                ScrubOrNull(business.State), ScrubOrNull(business.Zip),
                ScrubOrNull(business.OtherPhone), ScrubOrNull(business.Website))
            : null,
        Tax = dealer.Tax is { } tax
            ? tax with
            {
                LegalName = ScrubOrNull(tax.LegalName),
                OtherClassification = ScrubOrNull(tax.OtherClassification),
                SalesTaxLicense = ScrubCardsOnly(tax.SalesTaxLicense),
                ExemptReason = ScrubOrNull(tax.ExemptReason),
            }
            : null,
    };
}
