using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Sync;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data;

/// <summary>
/// Puts an accepted conflict answer's ruling into effect.
///
/// A balance write-off, a removed load or a one-off vendor charge is put in under its conflict's own key, so answering the same conflict twice puts it in only once.
/// </summary>
public sealed class ConflictEffects
{
    private readonly Func<StoredValueBook> _storedValue;
    private readonly Func<DealerAccountBook> _dealers;
    private readonly IItemTypeRepository _itemTypes;
    private readonly IStoredValueRepository _adjustments;
    private readonly IDealerAccountRepository _postings;
    private readonly IRecordEdits? _records;
    private readonly IDealerRepository? _vendors;
    private readonly Func<PinVault>? _pins;

    public ConflictEffects(Func<StoredValueBook> storedValue, Func<DealerAccountBook> dealers, IItemTypeRepository itemTypes, IStoredValueRepository adjustments,
        IDealerAccountRepository postings, IRecordEdits? records = null, IDealerRepository? vendors = null, Func<PinVault>? pins = null)
    {
        _storedValue = storedValue;
        _dealers = dealers;
        _itemTypes = itemTypes;
        _adjustments = adjustments;
        _postings = postings;
        _records = records;
        _vendors = vendors;
        _pins = pins;
    }

    private PinVault Users()
    {
        var users = _pins?.Invoke();

        if (users is null)
        {
            throw new InvalidOperationException("This register cannot change its users here.");
        }

        return users;
    }

    /// <summary>
    /// Puts a vendor's details back as they were before an accepted change - only while they are still exactly the details the change left, so nothing that arrived later is put over.
    ///
    /// Where the details are already as they were, nothing is done.
    /// </summary>
    private void PutBack(ConflictEffect.PutBackVendorDetails back, PostedBy by)
    {
        var vendors = _vendors ?? throw new InvalidOperationException("This register cannot change vendors here.");

        // Loaded yields the vendor with the lock token it was read under; Change is given that
        // token, so a save made in between makes the change fail instead of being written over.
        if (vendors.Loaded(back.VendorId) is not (var vendor, var optimisticLock))
        {
            throw new InvalidOperationException("That vendor is not on file on this register.");
        }

        // Both snapshots are needed: Before is what goes back, Applied is what proves nobody has
        // changed the vendor since.
        if (back.Before is not { } took || back.Applied is not { } applied)
        {
            throw new InvalidOperationException(vendor.Code + "'s change was accepted by an older program, which did not keep the details as they were: put them right on the vendor's form " +
                                                "(F11 L), then answer \"Accept the change\".");
        }

        var current = VendorDetails.Of(vendor);

        // Already as they were, whether from an earlier answer or by hand, so answering again
        // changes nothing.
        if (current == took)
        {
            return;
        }

        // Anything other than exactly the accepted change's result means a later edit, which is
        // left standing.
        if (current != applied)
        {
            throw new InvalidOperationException($"{vendor.Code}'s details were changed again after the change was accepted, so they are not put back over that. Put them right on " +
                                                $"the vendor's form (F11 L) - as they were: {Describe(took)} - and answer again.");
        }

        vendors.Change(took.ApplyTo(vendor), optimisticLock, new ChangedBy(by.Operator, by.AdminPinEntered));
    }

    private static string Describe(VendorDetails details)
    {
        var shown = details.Describe();

        // An empty description would leave the message saying nothing about the old details, so it
        // is spelled out.
        return shown is { Length: > 0 } ? shown : "no address, phone or email";
    }

    /// <summary>
    /// Puts the ruling in under <paramref name="key"/> - the conflict's own key. A write-off, removed load or vendor charge already put in under that key is not put in again, and a posting
    /// that has already been reversed is not reversed again.
    /// </summary>
    /// <exception cref="InvalidOperationException">The ruling names an item type, vendor or user that is not on this register's list, or this register cannot make that change.</exception>
    public void Apply(ConflictEffect effect, string why, PostedBy by, string key)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(by);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        switch (effect)
        {
            case ConflictEffect.Nothing:
                return;

            case ConflictEffect.AdjustBalance { Account: var account, Amount: var amount }:
                // The key is looked for among stored-value adjustments because both write-offs and
                // removed loads are put in under it; finding it means this conflict was already
                // answered.
                if (!_adjustments.Adjustments().Any(a => string.Equals(a.Key, key, StringComparison.Ordinal)))
                {
                    _storedValue().WriteOff(account, amount, why, by, key);
                }

                return;

            case ConflictEffect.TakeOffLoad { Account: var loaded, Amount: var topUp }:
                if (!_adjustments.Adjustments().Any(a => string.Equals(a.Key, key, StringComparison.Ordinal)))
                {
                    // The top-up is taken off as a negative adjustment of the same amount, e.g. a
                    // load of 25.00 goes in as -25.00.
                    _storedValue().AdjustGiftCard(loaded, -topUp, why, by, key);
                }

                return;

            case ConflictEffect.ChargeVendor { DealerCode: var dealer, Amount: var fee }:
                // Vendor charges are matched against postings by the same key, so a repeated
                // answer posts no second charge.
                if (!_postings.All().Any(p => string.Equals(p.Key, key, StringComparison.Ordinal)))
                {
                    _dealers().PostOneOff(dealer, false, fee, why, by, key);
                }

                return;

            // No key check here: a repeated answer goes to VoidCheck again as it is.
            case ConflictEffect.VoidCheck { Number: var number, Book: var book }:
                _dealers().VoidCheck(number, why, by, book);

                return;

            case ConflictEffect.ReversePosting { PostingId: var postingId }:
                // A posting that has already been reversed is not reversed again.
                if (!DealerLedger.Effective(_postings.All()).Any(p => p.Reverses == postingId))
                {
                    _dealers().Reverse(postingId, why, by);
                }

                return;

            case ConflictEffect.TurnOffItemType { TypeId: var typeId }:
                var types = _itemTypes.All();

                // An item type missing from the list fails the answer instead of being passed
                // over.
                var type = types.FirstOrDefault(t => t.Id == typeId)
                           ?? throw new InvalidOperationException("That item type is not on the list.");

                // The whole set is written back with the one type off.
                _itemTypes.Save(types, new[] { type with { Active = false } }, null, new ChangedBy(by.Operator, by.AdminPinEntered));

                return;

            // Record rulings need the merged-records service; without it the answer fails instead
            // of being dropped.
            case ConflictEffect.UseOtherEdit useOther:
                (_records ?? throw new InvalidOperationException("This register's records are not merged, so there is no other change to use.")).UseOther(useOther.RecordKey, useOther.Group,
                    useOther.OtherEntry, by);

                return;

            case ConflictEffect.KeepEdit keep:
                (_records ?? throw new InvalidOperationException("This register's records are not merged, so there is nothing to keep.")).Keep(keep.RecordKey, keep.Group, by);

                return;

            case ConflictEffect.PutBackVendorDetails putBack:
                PutBack(putBack, by);

                return;

            case ConflictEffect.KeepUser user:
                // The version is passed through so the vault can tell which state of the user was
                // ruled on.
                Users().KeepAsItIs(user.UserId, user.Version);

                return;

            case ConflictEffect.SettleUserDispute draw:
                // The station, reason and operator are handed on with the ruling.
                Users().SettleDispute(draw.Listed, draw.Counterpart, draw.Take, by.StationName, why, by.Operator.Id);

                return;

            case ConflictEffect.RenameUser { UserId: var userId, Name: var name, Version: var version }:
                {
                    var users = Users();
                    // The user's current Active flag is read and passed back, so a rename never
                    // changes whether the user is active.
                    var existing = users.Users.FirstOrDefault(u => u.Id == userId) ?? throw new InvalidOperationException("That user is not on this register's list.");

                    try
                    {
                        users.UpdateUser(userId, name, existing.Active, version);
                    }
                    catch (ArgumentException argument)
                    {
                        // A rejected name is rethrown as InvalidOperationException with the "
                        // (Parameter ...)" tail cut off the message, matching this method's other
                        // failures; the original is kept as the inner exception.
                        throw new InvalidOperationException(argument.Message.Split(" (Parameter", 2)[0], argument);
                    }
                }

                return;

            default:
                // Any effect type this method does not know is an argument error, not a silent
                // no-op.
                throw new ArgumentException("Not an answer's effect: " + effect.GetType().Name + ".", nameof(effect));
        }
    }
}
