using JalmeTia.Core.Checks;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;

namespace JalmeTia.Data;

public interface ISaleRepository
{
    /// <summary>
    /// The number the next completed document will take.
    /// </summary>
    InvoiceNumber NextNumber { get; }

    /// <summary>
    /// The cashier is optional, so a completion can be recorded with no operator.
    /// </summary>
    CompletedSale Complete(Invoice invoice, Settlement settlement, DateTimeOffset at, string stationName, JalmeTia.Core.Security.Operator? cashier = null);

    /// <summary>
    /// Completes a return the way the desk keeps them: a returns document under its own number, one
    /// return line per row brought back, each negative so the X and the day's totals read without a
    /// special case, and a return record against the original invoice.
    /// </summary>
    CompletedSale CompleteReturn(ReturnPlan plan, IReadOnlyList<Tender> refunds, DateTimeOffset at,
        string stationName, JalmeTia.Core.Security.Operator? cashier = null, bool moneyBack = false);

    /// <summary>
    /// The no-receipt return: goods brought back with no receipt, approved at the desk.
    /// </summary>
    CompletedSale CompleteNoReceiptReturn(NoReceiptReturn plan, NoReceiptApproval approval,
        Customer? customer, DateTimeOffset at, string stationName, JalmeTia.Core.Security.Operator? cashier = null);

    /// <summary>
    /// Voids a sale the way the desk keeps them: a voiding document under its own number, one line per row
    /// of the invoice as it was sold or as is left of it, each signed negative, and a return record against
    /// the original invoice. What the counter took back is given as it was paid.
    /// </summary>
    CompletedSale CompleteVoid(VoidPlan plan, IReadOnlyList<Tender> tenders, VoidApproval approval,
        DateTimeOffset at, string stationName, JalmeTia.Core.Security.Operator? cashier = null,
        DateTimeOffset? startedAt = null, bool moneyBack = false);

    /// <summary>
    /// Gives back the card payments of a completed sale, under a void approval.
    /// </summary>
    CompletedSale CompleteCardsBack(CompletedSale original, IReadOnlyList<Tender> cardsBack, DateTimeOffset at,
        string stationName, VoidApproval approval, JalmeTia.Core.Security.Operator? cashier = null);

    /// <summary>
    /// The completed sales that sold a gift card or were paid with stored value, for one account or for all.
    /// </summary>
    IReadOnlyList<CompletedSale> WithStoredValue(string? accountId = null) =>
        Completed.Where(s =>
                s.GiftCards.Any(c => accountId is null || c.Card.AccountId == accountId)
                || s.Tenders.Any(t => t.StoredValue is { } value && (accountId is null || value.AccountId == accountId)))
            .ToList();

    /// <summary>
    /// Settles a part-paid layaway.
    /// </summary>
    CompletedSale CompleteLayaway(JalmeTia.Core.Layaways.Layaway layaway, DateTimeOffset at,
        string stationName, JalmeTia.Core.Security.Operator? cashier = null);

    /// <summary>
    /// Records a void without completing a voiding document. The admin pin flag defaults to false,
    /// so callers that used one must pass it.
    /// </summary>
    void RecordVoid(Invoice invoice, DateTimeOffset at, string stationName, JalmeTia.Core.Security.Operator? cashier = null, bool adminPinEntered = false);

    IReadOnlyList<CompletedSale> Completed { get; }

    IReadOnlyList<VoidedSale> Voided { get; }

    /// <summary>
    /// The part-paid orders already settled, from the completed sales.
    /// </summary>
    IReadOnlyList<CompletedSale> LayawayCompletions() =>
        Completed.Where(s => s.LayawayOf is not null).ToList();

    /// <summary>The completed sales whose day falls in <paramref name="period" />.</summary>
    IReadOnlyList<CompletedSale> CompletedIn(ReportPeriod period)
    {
        // Throws before any sale is read, so a missing period fails the same way on an empty
        // store.
        ArgumentNullException.ThrowIfNull(period);
        // Filters on the sale's day, not its completion instant, so a sale is counted in the
        // period its day falls in.
        return Completed.Where(s => period.Covers(s.Day)).ToList();
    }

    /// <summary>The vendor's own audit over <paramref name="period" />, from the completed sales.</summary>
    VendorAudit AuditFor(ReportPeriod period, IEnumerable<Dealer> dealers, CommissionRule commission,
        IEnumerable<SaleCorrection>? corrections = null) =>
        VendorAudit.For(Completed, dealers, commission, period, corrections, null);
}

public interface IEndOfDayRepository
{
    /// <summary>
    /// Every day close taken, including those later reopened; reopened days are subtracted only in
    /// Locks.
    /// </summary>
    IReadOnlyList<EndOfDayTaken> All();

    /// <summary>
    /// Adds one taken day close.
    /// </summary>
    void Record(EndOfDayTaken taken);

    /// <summary>The reopened days. The base has none, so a store that does not open days says so instead of implementing a member it cannot keep.</summary>
    IReadOnlyList<EndOfDayReopened> Reopened() => [];

    /// <summary>Reopens a taken day. A store that does not reopen days refuses a reopen rather than invent a way to take one.</summary>
    void Reopen(EndOfDayReopened reopened) => throw new NotSupportedException("This store does not reopen days.");

    /// <summary>The days this store has taken and not reopened, from the two lists this repository keeps.</summary>
    DayLocks Locks() => DayLocks.From(All(), Reopened());
}

public interface IBoothRepository
{
    /// <summary>
    /// The plan as this store holds it now.
    /// </summary>
    BoothList Current();

    /// <summary>
    /// Saves a new plan for the whole mall, under one storage-wide check.
    /// </summary>
    /// <returns>Every version overwritten by an earlier rename on this register.</returns>
    IReadOnlyList<OverwrittenVersion> Save(BoothList before, BoothList after);

    /// <summary>Saves a plan on its own, taking its version from what it holds.</summary>
    IReadOnlyList<OverwrittenVersion> Save(BoothList booths);

    /// <summary>Saves a plan for the whole mall, under a name, under one storage-wide check.</summary>
    IReadOnlyList<OverwrittenVersion> Save(BoothList before, BoothList after, JalmeTia.Core.Security.ChangedBy by)
        => Save(before, after);
}

/// <summary>
/// One file, one lock held across the read and the write, one version on the list.
/// </summary>
public interface IDealerAccountRepository
{
    /// <summary>
    /// Every posting this store holds.
    /// </summary>
    IReadOnlyList<AccountPosting> All();

    /// <summary>Writes postings, read and written in <em>the same</em> synchronised critical section.</summary>
    IReadOnlyList<AccountPosting> Post(IReadOnlyList<AccountPosting> postings);

    /// <summary>The movements posted against one dealer, in the order they were posted.</summary>
    IReadOnlyList<AccountPosting> For(string dealerCode)
    {
        // A null code stays null and is compared as such, and surrounding spaces are dropped so a
        // padded code still finds its postings. Matching is by the dealer code comparer, not plain
        // string equality.
        var code = dealerCode?.Trim();
        // All() is read once per call, so the result is a snapshot; order is the order All()
        // returns.
        return All().Where(p => Dealer.CodeComparer.Equals(p.DealerCode, code)).ToList();
    }
}

/// <summary>
/// One register: a tax payment, refund or account payment goes against it once, and the record is
/// stamped with both numbers.
/// </summary>
public interface ICheckRegisterRepository
{
    /// <summary>
    /// Every cheque register entry this store holds.
    /// </summary>
    IReadOnlyList<CheckEntry> All();

    /// <summary>
    /// Returns the entries as written, which callers should keep instead of the ones passed in.
    /// </summary>
    IReadOnlyList<CheckEntry> Record(IReadOnlyList<CheckEntry> entries);

    /// <summary>A cheque and the money it pays on every account settled by it, written in the same critical section over the dealer feed passed in. Returns both lists as written.</summary>
    (IReadOnlyList<AccountPosting> Postings, IReadOnlyList<CheckEntry> Entries) RecordWithPostings(IDealerAccountRepository accounts, IReadOnlyList<AccountPosting> postings, IReadOnlyList<CheckEntry> entries);

    /// <summary>
    /// The first number the register ever gave, from every record that survives. Zero names no floor, and every number it holds clears it.
    /// </summary>
    long Floor => 0;
}

/// <summary>
/// An invoice the cashier has set down and will take back: a party ordering,
/// a customer whose payment hit the limit, a reader integration that broke mid-sale. It is not a sale — no figure counts it,
/// nothing is given away, no goods move — so it is held apart from the register and a closed day.
/// </summary>
public sealed record SuspendedInvoice(Guid Id, string Description, DateTimeOffset SuspendedAt, Invoice Invoice)
{
    /// <summary>The amount the held sale is worth, for the list.</summary>
    public decimal Total => Invoice.Totals.Total;
}

/// <summary>
/// Store, Station and Devices are held apart because the store settings are shared while the
/// station's are this register's own.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// Setting this directly skips the section-by-section take and version checks of SaveStore.
    /// </summary>
    StoreSettings Store { get; set; }

    /// <summary>
    /// This register's own settings.
    /// </summary>
    StationSettings Station { get; set; }

    /// <summary>
    /// This register's device settings.
    /// </summary>
    JalmeTia.Devices.Settings.DeviceConfiguration Devices { get; set; }

    /// <summary>Every shared settings file's version this register has in hand, written at load,
    /// so a save made anywhere between asks the store what that file says now.</summary>
    IReadOnlyDictionary<string, Guid> StoreVersions() => new Dictionary<string, Guid>();

    /// <summary>
    /// Writes "Shop settings", taking over only the sections that changed.
    /// </summary>
    /// <returns>Every version whose earlier write this one overwrote.</returns>
    IReadOnlyList<OverwrittenVersion> SaveStore(StoreSettings before, StoreSettings after, IReadOnlyDictionary<string, Guid>? loaded = null)
    {
        // Only the changed sections of after are taken over the current Store, so a section
        // another save changed since load is kept unless this save also changed it. The loaded
        // versions are not checked here.
        Store = StoreSections.Take(Store, after, StoreSections.Changed(before, after));
        // This base keeps no versions, so it never reports an overwritten one.
        return [];
    }

    /// <summary>The first section of "Shop settings" that has moved since it was loaded, or null.</summary>
    string? Moved(StoreSettings before, StoreSettings after, IReadOnlyDictionary<string, Guid> loaded)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        var now = StoreVersions();
        // Only sections this save changes are checked. A section the store holds but the loaded
        // map lacks counts as moved, since the register never saw its version; a section the store
        // has no version for never counts.
        var section = StoreSections.Changed(before, after)
            .FirstOrDefault(s => now.TryGetValue(s, out var held) && (!loaded.TryGetValue(s, out var seen) || seen != held));
        // The name is given capitalised, for the start of a sentence in the refusal.
        return section is null ? null : ChangedMeanwhileException.Capital(StoreSections.Name(section));
    }

    /// <summary>Writes "Shop settings" as through <see cref="SaveStore(StoreSettings, StoreSettings, IReadOnlyDictionary{string, Guid}?)" />, also recording who changed them.</summary>
    IReadOnlyList<OverwrittenVersion> SaveStore(StoreSettings before, StoreSettings after,
        IReadOnlyDictionary<string, Guid>? loaded, JalmeTia.Core.Security.ChangedBy by)
        => SaveStore(before, after, loaded);

    /// <summary>
    /// Every tax save this store still holds, newest last. A base that keeps no history has none.
    /// </summary>
    IReadOnlyList<JalmeTia.Core.Tax.TaxSettingsSaved> TaxSaves() => [];
}

/// <summary>
/// Whether the peer register is reachable, with a message for display.
/// </summary>
public sealed record PeerStatus(bool Connected, string Message);

/// <summary>
/// The mall's public list of which registers exist: the numbers themselves, never any register's
/// own settings. A register's lives in that register's own file, because each makes its own change.
/// </summary>
public interface IRegisterListRepository
{
    /// <summary>The mall's current register list.</summary>
    JalmeTia.Core.Security.RegisterList Current();

    /// <summary>
    /// Admits the register that asked, in the same lock that numbers it, and returns what it
    /// must hold.
    /// </summary>
    JalmeTia.Core.Security.Admission Admit(JalmeTia.Core.Security.AdmissionRequest request, string typedCode,
        string admin, DateTimeOffset when, JalmeTia.Core.Security.IRegisterChangeSigner? proof = null,
        int atLeast = 0);

    /// <summary>Seasonal registers are short-lived and come back, so they are marked rather than retired
    /// (<see cref="JalmeTia.Core.Security.RegisterKind" />). Nothing is deleted, so a register's history stays with its name.</summary>
    void Save(JalmeTia.Core.Security.RegisterRecord record);

    /// <summary>Puts a register out of service: it goes from the answer in the same critical
    /// section and stops being minted a station, so the number is never given to a second lane. The
    /// ending is written down with who ended it and why. Retiring one that is already out is allowed.</summary>
    JalmeTia.Core.Security.RegisterRecord Retire(int station, string reason, string by, DateTimeOffset when,
        JalmeTia.Core.Security.IRegisterChangeSigner? proof = null);

    /// <summary>Changes what a register is called, keeping its number, type and kind, because the name is
    /// what is printed, not the key. The proof is the subject's own.</summary>
    JalmeTia.Core.Security.RegisterRecord Rename(int station, string name,
        JalmeTia.Core.Security.IRegisterChangeSigner? proof = null);

    /// <summary>Whether a change has to carry the subject's own proof: a store that never
    /// meets an unproven changer has no way to prove one, so it is allowed to stand on the admin pin.</summary>
    bool RequiresProof => false;
}

/// <summary>
/// The boot of a register that was restored from a backup: what it copied stops being its
/// number or its place, so until it has caught up from the other register it records nothing at all.
/// </summary>
/// <remarks>
/// A base with no such path never refuses: a register that is new here cannot be a copy of anything.
/// </remarks>
public sealed class RestoreHoldException : InvalidOperationException
{
    /// <summary>
    /// The message names both ways out, catching up or an admin saying there is no other register,
    /// so the cashier knows selling is only paused.
    /// </summary>
    public RestoreHoldException()
        : base("This register was restored from a backup and is still joining the shop: it records " +
               "nothing until it has its new register number and has caught up from the other " +
               "register. Selling starts once it has, or once an admin says there is no other register.")
    {
    }
}

/// <summary>
/// The check a void has to pass at the write: nothing was returned or voided against the sale since
/// the void was started, and the sale is still inside the void window.
/// </summary>
/// <remarks>
/// Refusals are <see cref="InvalidOperationException" />s.
/// </remarks>
public static class SaleVoidWriteCheck
{
    /// <summary>
    /// Refuses a void whose basis has moved since it was read, or whose sale is past the void window.
    /// </summary>
    public static void Refuse(VoidPlan plan, int returnsNow, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The basis a void was read on is the count of returns and voids already held against the
        // original; any later one, even one that left the sale whole, changes the count and
        // refuses this void.
        if (returnsNow != plan.History.Returns.Count)
            throw new InvalidOperationException(
                $"Invoice {plan.Original.Number} has had a return or a void since this void was started. Nothing was voided: open the sale again.");
        // Checked against the time of the write, not when the void was started, so a void opened
        // inside the window and finished after it is refused. The message reads 24 hours, so it
        // must change with SaleVoid.Window.
        if (at - plan.Original.CompletedAt > SaleVoid.Window)
            throw new InvalidOperationException(
                $"Invoice {plan.Original.Number} is more than 24 hours old now: a sale is voided only within 24 hours of it. Use a return.");
    }
}
