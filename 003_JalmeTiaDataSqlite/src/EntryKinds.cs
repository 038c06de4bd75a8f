/*
 * Names every kind of log entry, maps each kind to the schema number new entries are written in,
 * and lists the retired forms with the last schema of each that no longer counts. IsRetired looks
 * up a kind in the retired list and reports a schema as retired when it is at or below that kind's
 * last retired schema. CanRead hands the question to the reader for this program. All three
 * lookups match kind strings ordinally, so case and punctuation must match exactly.
 */
namespace JalmeTia.Data.Sqlite;

/// <summary>The kinds of entry the log holds, the schema each is written in, and the kinds no longer written.</summary>
public static class EntryKinds
{
    /// <summary>
    /// Each constant is the literal kind text stored with an entry and fed into its hash. Queries
    /// look entries up by these constants (the register list reads entries whose kind equals
    /// RegisterSaved), so changing a string would leave earlier entries unmatched.
    /// </summary>
    public const string SaleCompleted = "sale.completed";
    public const string SaleCorrected = "sale.corrected";
    public const string SaleVoided = "sale.voided";
    /// <summary>
    /// Schemas 1 to 3 of this kind are retired and new entries use 7, so IsRetired(DealerSaved, 3)
    /// is true and IsRetired(DealerSaved, 4) is false.
    /// </summary>
    public const string DealerSaved = "dealer.saved";
    public const string CustomerSaved = "customer.saved";
    /// <summary>
    /// Differs by one letter from the retired "item-types.saved" list form, which has no constant
    /// here; the two are separate keys in every lookup.
    /// </summary>
    public const string ItemTypeSaved = "item-type.saved";
    /// <summary>
    /// Distinct from the retired "dealer-sales.saved" list form, which has no constant here.
    /// </summary>
    public const string DealerSaleSaved = "dealer-sale.saved";
    /// <summary>
    /// The retired "store-settings.saved" whole-record form is a different kind string, not an
    /// earlier schema of this one.
    /// </summary>
    public const string SettingsSectionSaved = "settings-section.saved";
    public const string UserSaved = "user.saved";
    public const string UserDisplaySaved = "user-display.saved";
    /// <summary>
    /// Schema 1 is retired, so IsRetired(BoothSaved, 1) is true, while IsRetired(BoothSaved, 2) and
    /// the current schema 3 are not.
    /// </summary>
    public const string BoothSaved = "booth.saved";
    /// <summary>
    /// Schema 1 is retired; schemas 2 to 4, the current one, are not.
    /// </summary>
    public const string DealerAccountPosted = "dealer-account.posted";
    public const string StoredValueAdjusted = "stored-value.adjusted";
    public const string LayawayOpened = "layaway.opened";
    public const string LayawayPaid = "layaway.paid";
    public const string LayawayCancelled = "layaway.cancelled";
    public const string CheckIssued = "check.issued";
    public const string CheckReprinted = "check.reprinted";
    public const string CheckVoided = "check.voided";
    public const string CommissionChanged = "commission.changed";
    public const string JobClaimed = "job.claimed";
    public const string ZReportTaken = "z-report.taken";
    public const string DrawerCounted = "drawer.counted";
    public const string EndOfDayTaken = "end-of-day.taken";
    public const string EndOfDayReopened = "end-of-day.reopened";
    public const string ShopRestored = "shop.restored";
    public const string RestoreFollowed = "shop.restore-followed";
    /// <summary>
    /// Payloads of this kind are read as register records, which carry a station and its keys.
    /// </summary>
    public const string RegisterSaved = "register.saved";
    public const string CompanyKeyRolled = "company-key.rolled";
    public const string CompanyKeyTaken = "company-key.taken";
    public const string ConflictDecided = "conflict.decided";
    public const string EmailQueued = "email.queued";
    public const string EmailAttempted = "email.attempted";
    public const string VendorPortalSaved = "vendor-portal.saved";
    public const string VendorChangeDecided = "vendor-change.decided";
    public const string Form1099Issued = "form1099.issued";
    public const string VendorW9Received = "vendor-w9.received";
    public const string VendorW9Decided = "vendor-w9.decided";
    public const string VendorW9Key = "vendor-w9.key";
    public const string TimeClockPersonSaved = "time-clock-person.saved";
    public const string TimeClockPunched = "time-clock.punched";
    public const string CardAttemptRecorded = "card-attempt.recorded";
    public const string UserDisputeSettled = "user.dispute-settled";

    /// <summary>Whether entries of <paramref name="kind"/> at <paramref name="schema"/> are of a retired form.</summary>
    public static bool IsRetired(string kind, int schema)
        => Retired.TryGetValue(kind, out var retired) && schema <= retired.LastSchema;

    /// <summary>Whether this program can read entries of <paramref name="kind"/> at <paramref name="schema"/>.</summary>
    public static bool CanRead(string kind, int schema)
        => EntryReader.ThisProgram.CanRead(kind, schema);

    /// <summary>The schema each kind is written in now.</summary>
    public static IReadOnlyDictionary<string, int> Schemas { get; } = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        [SaleCompleted] = 9,
        [SaleVoided] = 1,
        [SaleCorrected] = 3,
        [DealerSaved] = 7,
        [CustomerSaved] = 3,
        [ItemTypeSaved] = 3,
        [DealerSaleSaved] = 2,
        [SettingsSectionSaved] = 3,
        [UserSaved] = 3,
        [UserDisplaySaved] = 2,
        [BoothSaved] = 3,
        [DealerAccountPosted] = 4,
        [StoredValueAdjusted] = 2,
        [LayawayOpened] = 2,
        [LayawayPaid] = 2,
        [LayawayCancelled] = 1,
        [CheckIssued] = 2,
        [CheckReprinted] = 2,
        [CheckVoided] = 2,
        [CommissionChanged] = 1,
        [JobClaimed] = 1,
        [ZReportTaken] = 1,
        [DrawerCounted] = 1,
        [EndOfDayTaken] = 2,
        [EndOfDayReopened] = 1,
        [ShopRestored] = 1,
        [RestoreFollowed] = 1,
        [RegisterSaved] = 2,
        [CompanyKeyRolled] = 1,
        [CompanyKeyTaken] = 1,
        [ConflictDecided] = 3,
        [EmailQueued] = 2,
        [EmailAttempted] = 2,
        [VendorPortalSaved] = 1,
        [VendorChangeDecided] = 1,
        [Form1099Issued] = 1,
        [VendorW9Received] = 1,
        [VendorW9Decided] = 1,
        [VendorW9Key] = 1,
        [TimeClockPersonSaved] = 2,
        [TimeClockPunched] = 1,
        [CardAttemptRecorded] = 1,
        [UserDisputeSettled] = 1,
    };

    /// <summary>The forms no longer written: the last retired schema of each kind, the date it was retired, and what it did.</summary>
    public static IReadOnlyDictionary<string, (int LastSchema, string RetiredOn, string What)> Retired { get; } =
        new Dictionary<string, (int LastSchema, string RetiredOn, string What)>(StringComparer.Ordinal)
        {
            // LastSchema of int.MaxValue makes every schema of the kind retired, because any int
            // is at most int.MaxValue. Kinds not in this list are never retired, whatever their
            // schema.
            ["booths.saved"] = (int.MaxValue, "2026-09-24", "saved the booths as one list"),
            [BoothSaved] = (1, "2026-09-24", "saved each booth under its code, with no permanent id"),
            [DealerAccountPosted] = (1, "2026-09-24", "charged rent to a booth by its code"),
            [DealerSaved] = (3, "2026-09-24", "saved each dealer under its code, with no permanent id"),
            ["item-types.saved"] = (int.MaxValue, "2026-09-24", "saved the item types as one list"),
            ["dealer-sales.saved"] = (int.MaxValue, "2026-09-24", "saved the dealer sales as one list"),
            ["store-settings.saved"] = (int.MaxValue, "2026-09-24", "saved the company's settings as one record"),
        };
}
