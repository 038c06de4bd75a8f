using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data;

/// <summary>A save on this register, and what it took out of the way.</summary>
public sealed record DealerSaved(Dealer Kept, OverwrittenVersion? Overwritten);

/// <summary>A rate recorded once, on the quarter it starts.</summary>
public sealed record RateHistory(Guid Id, BillingMonth Starts, PostedBy By)
{
    /// <summary>This rate against its source for one dealer. The one and the other naming must not diverge.</summary>
    public CommissionChange Of(string code, decimal? from, decimal? to) => new(Id, code, from, to, Starts, By);
}

/// <summary>A dealer was changed on another register since it was loaded.</summary>
public sealed class DealerChangedMeanwhileException : InvalidOperationException
{
    public DealerChangedMeanwhileException(string code)
        : base($"Vendor {code} was changed on another register since it was opened here. Reload, reapply, save again.")
    {
        Code = code;
    }

    /// <summary>
    /// The dealer number whose save was refused.
    /// </summary>
    public string Code { get; }
}

/// <summary>
/// A saved edit was refused. One exception for both paths, so every caller presents it
/// the same way rather than catching two.
/// </summary>
public class SaveRefusedException(string message) : ArgumentException(message);

/// <summary>The record changed since it was loaded. Reload, reapply, save again.</summary>
public sealed class ChangedMeanwhileException(string what) : SaveRefusedException($"{Capital(what)} changed since it was loaded. Reload, reapply, save again.")
{
    /// <summary>
    /// Kept as passed, before the first letter is raised for the message, so callers can match on
    /// it unchanged.
    /// </summary>
    public string What { get; } = what;

    /// <summary>The saved description, the other way round: a sentence's first word.</summary>
    public static string Capital(string words) => string.IsNullOrEmpty(words) ? words : char.ToUpperInvariant(words[0]) + words[1..];
}

/// <summary>
/// Dealers added on two registers under the same account number. Refused rather than
/// silently flung away, since the day end store would keep one and pass the other off.
/// </summary>
public sealed class DealerCodeTakenException(string message, Dealer existing) : ArgumentException(message)
{
    /// <summary>The number is taken by <paramref name="existing"/>, named in the message.</summary>
    public DealerCodeTakenException(Dealer existing)
        : this($"Vendor number {existing.Code} is already {existing.Name}'s.", existing)
    {
    }

    /// <summary>
    /// The dealer already stored under the number, so the screen can show both sides of the clash.
    /// </summary>
    public Dealer Existing { get; } = existing;
}

/// <summary>A dealer as one register added it, and when.</summary>
public sealed record DealerAddition(int Register, DateTimeOffset At, Dealer AsAdded);

/// <summary>One dealer number added on more than one register while they were apart, and the one the list keeps.</summary>
public sealed record DealerCollision(string Code, IReadOnlyList<DealerAddition> Additions, Dealer Kept)
{
    /// <summary>
    /// Lists every register that added the number, joined with "and", then names the kept dealer.
    /// With registers 1 and 2 this reads "X on register 1 and Y on register 2". Sales keep going to
    /// the kept dealer until someone corrects it.
    /// </summary>
    public string Describe() =>
        $"{Code} was added on both registers while they were apart: "
        + string.Join(" and ", Additions.Select(a => $"{a.AsAdded.Name} on register {a.Register}"))
        + $". The list shows {Kept.Name}. Check which is right: sales under {Code} on either register go to {Kept.Name} until corrected.";
}

/// <summary>The dealers persistence contract.</summary>
public interface IDealerSaleRepository
{
    /// <summary>
    /// Every sale stored, whether or not it is active on any day.
    /// </summary>
    IReadOnlyList<DealerSale> All();

    /// <summary>
    /// The dealer's sale in force on that day, or null when none is.
    /// </summary>
    DealerSale? ActiveFor(string dealerCode, DateOnly day);

    /// <summary>
    /// Everything loaded, with when each last changed. What the next save compares against.
    /// Empty where the data was never loaded, which every caller gets the same way and what
    /// makes an older overload still mean unconditional.
    /// </summary>
    IReadOnlyDictionary<Guid, Guid> Versions();

    /// <summary>
    /// Saves the work and, where the store was shared when it was loaded, refuses those
    /// another station changed since. One store is one shop's set of dealers.
    /// </summary>
    /// <param name="today">an entry before this day is made pay its month in full.</param>
    /// <param name="loaded">
    /// What each edited row was loaded holding. Ids not named here are never treated as
    /// stale, and neither is an empty register; the one rule to state.
    /// </param>
    IReadOnlyList<OverwrittenVersion> Save(IReadOnlyList<DealerSale> before, IReadOnlyList<DealerSale> after, DateOnly today, IReadOnlyDictionary<Guid, Guid>? loaded = null);

    /// <summary>Stamps who did it onto what was changed, and refuses those who did not. Entering it is the screen's.</summary>
    IReadOnlyList<OverwrittenVersion> Save(IReadOnlyList<DealerSale> before, IReadOnlyList<DealerSale> after, DateOnly today, IReadOnlyDictionary<Guid, Guid>? loaded, ChangedBy by)
        => Save(before, after, today, loaded);

    /// <summary>For callers holding no list of their own; public checkout resolves by dealer number alone.</summary>
    IReadOnlyList<OverwrittenVersion> Save(IEnumerable<DealerSale> sales, DateOnly today) => Save(All(), [.. sales], today);
}

/// <summary>The item types persistence contract. Shared, so one store per shop, not one per register.</summary>
public interface IItemTypeRepository
{
    /// <summary>Case insensitive; null when absent.</summary>
    ItemType? Find(string code);

    /// <summary>Everything stored, in order of code. For a screen that shows the running name with the code.</summary>
    IReadOnlyList<ItemType> All();

    /// <summary>
    /// Everything loaded, with when each last changed. What the next save compares against.
    /// Empty where the list was never loaded; see the same question on <see cref="IDealerSaleRepository.Versions"/>.
    /// </summary>
    IReadOnlyDictionary<Guid, Guid> Versions();

    /// <summary>Saves the work; a row another station changed since it came is refused rather than overwritten (2.0.28).</summary>
    IReadOnlyList<OverwrittenVersion> Save(IReadOnlyList<ItemType> before, IEnumerable<ItemType> after, IReadOnlyDictionary<Guid, Guid>? loaded = null);

    /// <summary>Stamps who changed it onto what was changed, and refuses those who did not. Entering it is the screen's.</summary>
    IReadOnlyList<OverwrittenVersion> Save(IReadOnlyList<ItemType> before, IEnumerable<ItemType> after, IReadOnlyDictionary<Guid, Guid>? loaded, ChangedBy by)
        => Save(before, after, loaded);

    /// <summary>For callers holding no list of their own, such as the till when it registers an item seen on a sale.</summary>
    IReadOnlyList<OverwrittenVersion> Save(IEnumerable<ItemType> types) => Save(All(), types);
}

/// <summary>The customers persistence contract. One shared store per shop.</summary>
public interface ICustomerRepository
{
    /// <summary>Matches any part of the name or number, case insensitive; id order without text (2.0.27).</summary>
    IReadOnlyList<Customer> Search(string text);

    /// <summary>Adds the customer, or replaces one with the same number. Two registers may both type the same buyer.</summary>
    void Save(Customer customer);

    /// <summary>When the stored record last changed, for the next save to compare against. Null when nothing is stored.</summary>
    Guid? VersionOf(string id);

    /// <summary>Adds a new buyer, refusing a number already stored; see <see cref="CustomerNumberTakenException"/>.</summary>
    Customer Add(Customer customer, ChangedBy by);

    /// <summary>
    /// Refuses the save when the stored record changed since it was loaded, so two
    /// facilities correcting the same buyer at once do not drop one another's edit.
    /// Nothing stored is stale against anything.
    /// </summary>
    /// <returns>
    /// What has just become of the record; what <see cref="VersionOf"/> will name until
    /// something changes it again.
    /// </returns>
    Customer Change(Customer customer, Guid? loaded, ChangedBy by);

    /// <summary>
    /// Fallback for stores that keep no author: the one given is dropped and the save is the
    /// unconditional add-or-replace, with no staleness check.
    /// </summary>
    void Save(Customer customer, ChangedBy by) => Save(customer);

    /// <summary>
    /// What <see cref="Save(Customer)"/> is about to replace: the record of <paramref name="id"/> and,
    /// when one is stored, what it was stored holding. Keyed exactly as the save keys it,
    /// which is the point; anything but <c>==</c> here is a record silently removed.
    /// </summary>
    (Customer Customer, Guid? Version)? Loaded(string id)
    {
        // Search matches any part of the name or number, so several records can come back; only
        // the one whose id equals the trimmed id is taken, keyed as the save keys it. A null id
        // searches on the empty text, which matches nothing by id and gives null.
        var customer = Search(id ?? string.Empty).FirstOrDefault(c => c.Id == id?.Trim());
        // The version is read after the record, so a change landing between the two reads pairs
        // this record with a newer version. Reached only when a record matched, so id is not null
        // here.
        return customer is null ? null : (customer, VersionOf(id!));
    }
}

/// <summary>
/// A buyer's number is already on another record. The number is a key the
/// shop holds on paper and sells by, so two records under it is a conflict to resolve,
/// not a second save to stamp a version onto.
/// </summary>
public sealed class CustomerNumberTakenException(string number) : InvalidOperationException(
    $"Buyer number {number} is already on another record. Two records under one number is a conflict to resolve (plan AD60).")
{
    /// <summary>
    /// The number as the caller passed it, kept for the screen apart from the message text.
    /// </summary>
    public string Number { get; } = number;
}

/// <summary>
/// A customer was corrected on another register while this one was being amended.
/// Refused rather than overwritten: holding a record at what it looked like when it was
/// loaded is not proof nothing changed it. Reload, reapply the correction, save again.
/// </summary>
public sealed class CustomerChangedMeanwhileException(string number) : InvalidOperationException(
    $"Buyer {number} was corrected on another register while this one was being amended. Reload and reapply the correction, then save again.")
{
    /// <summary>
    /// The buyer whose correction was refused, so the screen can reload that record.
    /// </summary>
    public string Number { get; } = number;
}

/// <summary>
/// A voided sale as the register holds it this moment. Complete when written; nothing
/// on the screen to finish before it drops.
/// </summary>
public sealed record VoidedSale(DateTimeOffset VoidedAt, string StationName, IReadOnlyList<InvoiceLine> Lines, InvoiceTotals Totals, Operator? Cashier = null, bool AdminPinEntered = false)
{
    /// <summary>What becomes of the reports: this void's worth, kept with the void and never cancelled by it.</summary>
    public VoidEntry Entry => new(VoidedAt, StationName, Totals.Total) { CountsOn = CountsOn };

    /// <summary>
    /// The day's totals keep their sale's day, so a void after midnight is allocated back
    /// to the day it was rung, and the petty cash within it needs that day too, or the two
    /// say opposite things about one sale. Null where nothing has reached totals yet; the
    /// till's clock supplies it where one has.
    /// </summary>
    public DateOnly? CountsOn { get; init; }
}
