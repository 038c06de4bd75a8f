using System.Collections.Generic;
using System.Text.Json;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.TimeClock;
using JalmeTia.Core.VendorPortal;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Sales;
using SaleCorrection = JalmeTia.Core.Corrections.SaleCorrection;

namespace JalmeTia.Data.Sqlite;

/// Whether a payload a reader is about to decode has the shape that reader
/// relies on it having. <c>JsonSerializer</c> fills a member it does not find
/// with the type's default, so without this a missing member goes unnoticed.
internal static class PayloadCheck
{
    /// Which payload type each kind is written from.
    private static readonly Dictionary<string, Type> Types =
        new(StringComparer.Ordinal)
        {
            ["sale.completed"] = typeof(SalePayload),
            ["sale.voided"] = typeof(VoidPayload),
            ["sale.corrected"] = typeof(SaleCorrection),
            ["dealer.saved"] = typeof(DealerPayload),
            ["customer.saved"] = typeof(CustomerPayload),
            ["item-type.saved"] = typeof(ItemTypePayload),
            ["dealer-sale.saved"] = typeof(DealerSalePayload),
            ["user.saved"] = typeof(RegisterUser),
            ["user-display.saved"] = typeof(UserDisplay),
            ["booth.saved"] = typeof(BoothPayload),
            ["dealer-account.posted"] = typeof(AccountPostingPayload),
            ["stored-value.adjusted"] = typeof(StoredValueAdjustmentPayload),
            ["layaway.opened"] = typeof(LayawayOpenedPayload),
            ["layaway.paid"] = typeof(LayawayPaymentPayload),
            ["layaway.cancelled"] = typeof(LayawayCancelledPayload),
            ["check.issued"] = typeof(CheckEntryPayload),
            ["check.reprinted"] = typeof(CheckEntryPayload),
            ["check.voided"] = typeof(CheckEntryPayload),
            ["settings-section.saved"] = typeof(SettingsSectionPayload),
            ["shop.restored"] = typeof(SignedRestoreFlag),
            ["shop.restore-followed"] = typeof(RestoreFollowedPayload),
            ["register.saved"] = typeof(RegisterRecord),
            ["job.claimed"] = typeof(JobClaimPayload),
            ["company-key.rolled"] = typeof(SignedKeyRoll),
            ["company-key.taken"] = typeof(KeyTaken),
            ["commission.changed"] = typeof(CommissionChangePayload),
            ["z-report.taken"] = typeof(ZReportTaken),
            ["drawer.counted"] = typeof(DrawerCount),
            ["end-of-day.taken"] = typeof(EndOfDayTaken),
            ["end-of-day.reopened"] = typeof(EndOfDayReopened),
            ["conflict.decided"] = typeof(ConflictDecisionPayload),
            ["email.queued"] = typeof(OutgoingEmail),
            ["email.attempted"] = typeof(EmailAttempt),
            ["vendor-portal.saved"] = typeof(VendorPortalAccess),
            ["vendor-change.decided"] = typeof(VendorChangeDecision),
            ["form1099.issued"] = typeof(Form1099Issued),
            ["vendor-w9.received"] = typeof(VendorW9Received),
            ["vendor-w9.decided"] = typeof(VendorW9Decision),
            ["vendor-w9.key"] = typeof(VendorW9KeyPublished),
            ["time-clock-person.saved"] = typeof(ClockPerson),
            ["time-clock.punched"] = typeof(ClockPunch),
            ["card-attempt.recorded"] = typeof(CardAttempt),
            ["user.dispute-settled"] = typeof(UserDisputeSettlement),
        };

        /// The kinds it knows to check.
        public static IReadOnlyCollection<string> Kinds => Types.Keys;

    /// What keeps <paramref name="entry"/> from being decoded as the type its
    /// kind is written from — or <c>null</c> where nothing does, and where the
    /// reader cannot read the kind at the entry's schema or the kind is not one
    /// it checks.
    public static string? Problem(LogEntry entry, EntryReader reader)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(reader);
        // The reader's own check comes first. Entries it cannot read, and kinds missing from
        // Types, are not reported here.
        if (!reader.CanRead(entry.Kind, entry.Schema) ||
            !Types.TryGetValue(entry.Kind, out var type))
        {
            return null;
        }
        return Problem(entry.Payload, type);
    }

    /// What keeps <paramref name="json"/> from being a whole
    /// <paramref name="type"/> — or <c>null</c> where it is one.
    public static string? Problem(string json, Type type)
    {
        object? value;
        // Any failure but running out of memory becomes a reason rather than an exception.
        try { value = JsonSerializer.Deserialize(json, type, PayloadJson.Options); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception's type name goes into the reason, not its message.
            return $"its content cannot be read as {Describe(type)} " +
                   $"({ex.GetType().Name})";
        }
        // Needed because Deserialize quietly fills absent members with defaults. Shape is judged
        // on the same options the payload is read with.
        var missing = JsonShape.Missing(value, PayloadJson.Options);
        return missing is null
            ? null
            : "its content is not a whole " + Describe(type) + ": " + missing;
    }

    /// Reads <paramref name="json"/> as a <typeparamref name="T"/> where it is
    /// one — otherwise reports the entry as skipped and gives <c>null</c>.
    public static T? ReadOrSkip<T>(string json, string kind,
        EntryOrder? order = null) where T : class
    {
        // A good payload is deserialised twice: once here to check it, and once again by Read.
        var problem = Problem(json, typeof(T));
        if (problem is not null)
        {
            // The entry is reported, and the caller gets null to act on instead of an exception.
            LogReaders.Skip(kind, order, json, problem);
            return null;
        }
        return PayloadJson.Read<T>(json);
    }

    /// <summary>
    /// For example, "SalePayload" reads as "Sale", while "DrawerCount" stays as it is.
    /// </summary>
    private static string Describe(Type type) => type.Name.EndsWith("Payload", StringComparison.Ordinal)
        ? type.Name[..^"Payload".Length]
        : type.Name;
}
