using System.Text.Json;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What this register decides about a <c>user-change</c> entry it is shown. One judgement,
/// not two: whether the register's user list shows the change
/// (<see cref="SqliteStore.PutUserChange"/>) and whether the books report it
/// (<see cref="Reports.SalesReport"/>, through <see cref="LocalData.UsersAsOf"/>) come from
/// here, so a register's BOOKS never count an admin's change its USER LIST leaves out.
///
/// Kept apart from the stores because it decides from ORDERS and from things only the sites
/// can say — the user a change supersedes, the admins with keys on this register, GALBERIX's
/// signed word, whether a roll-back began afterwards — and those sit one layer up.
///
/// <para>
/// Trust is a standing, never a stored flag: the verdict is recomputed on every read, and a
/// delivery that arrived later can turn a <c>Pending</c> entry into an accepted one, or —
/// because the register list can fail to show (<see cref="ChangeVerdict"/>) — the reverse.
/// A verdict is never cached: turning the facts it stands on into a verdict here is what
/// makes that true.
/// </para>
/// </summary>
public static class UserChangeTrust
{
    /// <summary>Whether the change being judged is refused because its signer is not an active
    /// admin on this register now, although one of the signer's keys fits its signature. Set
    /// for exactly one <see cref="CheckEntry"/>, read and cleared straight after — a local,
    /// not part of the <see cref="ValueTuple"/> <c>Check</c> returns.</summary>
    [ThreadStatic] private static bool _disputed;

    /// <inheritdoc cref="CheckEntry"/>
    public static (ChangeVerdict Verdict, string Words, RegisterUser? User) Check(LogEntry entry, UserTrustContext context)
    {
        // Drops Disputed. Callers that need it must call CheckEntry.
        var (verdict, words, user, _) = CheckEntry(entry, context);
        return (verdict, words, user);
    }

    /// <summary>
    /// The verdict on one delivered <c>user-change</c> entry, with words saying why, and the
    /// user record read off the entry's payload; an entry whose payload names no user is
    /// refused. <c>Disputed</c> is set when the verdict is <c>Refused</c> because the signer is
    /// not an active admin here, though a key of theirs fits the signature.
    /// </summary>
    public static (ChangeVerdict Verdict, string Words, RegisterUser? User, bool Disputed) CheckEntry(LogEntry entry, UserTrustContext context)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(context);
        RegisterUser? record;
        // Only a JsonException becomes a refusal. Any other exception from reading the payload
        // reaches the caller.
        try { record = PayloadJson.Read<RegisterUser>(entry.Payload); }
        catch (JsonException) { return (ChangeVerdict.Refused, "its user record cannot be read", null, false); }
        // A blank or whitespace Id is treated like no record, since every later step looks the
        // user up by Id.
        if (record is null || string.IsNullOrWhiteSpace(record.Id)) return (ChangeVerdict.Refused, "its user record names no user", null, false);
        // Cleared before Judge so a flag left on this thread by an earlier check cannot leak in.
        // It is [ThreadStatic], so checks running on other threads do not share it.
        _disputed = false;
        var (verdict, words) = Judge(entry, record, context);
        // The flag is reported only alongside a Refused verdict. A path that set it and then
        // reached another verdict reports false.
        var disputed = _disputed && verdict == ChangeVerdict.Refused;
        // Cleared again so the next CheckEntry on this thread starts from false even if it returns
        // early before line 61.
        _disputed = false;
        return (verdict, words, record, disputed);
    }

    /// <summary>How far a register's recorded time for a change may sit outside the window in
    /// which the site's grant for it was valid.</summary>
    public static readonly TimeSpan WrittenAllowance = TimeSpan.FromMinutes(15);

    private static (ChangeVerdict Verdict, string Words) Judge(LogEntry entry, RegisterUser record, UserTrustContext c)
    {
        // Every "before" and "after" test below compares this ordering (Lamport, then station,
        // then seq), never RecordedAt.
        var at = new EntryOrder(entry.Lamport, entry.Station, entry.Seq);
        var proof = record.Proof;
        if (proof is null)
        {
            // Only an entry ordered strictly after RuleFrom needs a proof. One equal to it, or any
            // entry when no rule start is known, is approved bare.
            if (c.RuleFrom is { } start && at.CompareTo(start) > 0) return (ChangeVerdict.Refused, "it carries no admin approval and no word from GALBERIX's site");
            return (ChangeVerdict.Approved, "from before the rule");
        }
        var problem = proof.Problem();
        if (problem is not null) return (ChangeVerdict.Refused, "its proof is not one this program can check (" + problem + ")");
        // A used signature refuses the change before its predecessor is looked at, so a reused
        // approval is refused even while its predecessor is still missing.
        if (proof.Kind == "admin" && c.SignatureUsed(proof.Signature)) return (ChangeVerdict.Refused, (proof.AdminName ?? proof.AdminId) + "'s approval is on another record here already: an approval is good for one change");
        var predecessor = Predecessor(entry, record, proof.Predecessor, at, c);
        // A Pending or Refused predecessor verdict is returned as it stands. The proof kind is
        // judged only once the predecessor is approved.
        if (predecessor.Verdict != ChangeVerdict.Approved) return predecessor;
        // A change may name the records it was made on top of; a register that has not
        // received one of them holds the change Pending until it lands, and one whose record
        // is not this user's earlier record refuses the change.
        foreach (var madeOn in proof.MadeOn ?? [])
        {
            var (status, userId, listedAt, refusingStation) = c.Standing(madeOn);
            switch (status)
            {
                case "absent":
                case "held":
                    return (ChangeVerdict.Pending, "a record it was made on top of is not here yet");
                case "refused":
                    // A record refused here but written by the same register as this change does
                    // not count against it.
                    if (refusingStation == entry.Station) continue;
                    return (ChangeVerdict.Refused, "a record it says it was made on top of is not this user's record before it");
                case "counted":
                    // A counted record must belong to this user and sit strictly before this
                    // entry. An equal position fails.
                    if (userId == record.Id && listedAt.CompareTo(at) < 0) continue;
                    return (ChangeVerdict.Refused, "a record it says it was made on top of is not this user's record before it");
            }
        }
        // A kind not listed is refused, never held Pending.
        return proof.Kind switch
        {
            "admin" => Admin(entry, record, proof, c),
            "no-admin" => NoAdmin(c),
            "site-pin-reset" => SitePinReset(entry, record, proof, c),
            "carried" => Carried(record, proof, c),
            _ => (ChangeVerdict.Refused, "'" + proof.Kind + "' is not a kind of proof this program knows"),
        };
    }

    private static (ChangeVerdict Verdict, string Words) Predecessor(LogEntry entry, RegisterUser record, string predecessor, EntryOrder at, UserTrustContext c)
    {
        if (predecessor == "new")
        {
            // "new" is refused if this register holds any record of the user from before the
            // entry.
            if (c.UserBefore(record.Id) is not null) return (ChangeVerdict.Refused, "it says the user is new, and this register holds a record of them before it");
            return (ChangeVerdict.Approved, "a new user");
        }
        var (status, userId, listedAt, refusingStation) = c.Standing(predecessor);
        switch (status)
        {
            case "absent":
            case "held":
                return (ChangeVerdict.Pending, "the record it supersedes is not here yet");
            case "refused":
                // Mirrors line 98: an entry may build on its own register's refused change.
                if (refusingStation == entry.Station) return (ChangeVerdict.Approved, "after a change of its own register's this register refused");
                break;
            case "counted":
                // Also refused when SameWriterBetween reports another write of this user after the
                // named record.
                if (userId == record.Id && listedAt.CompareTo(at) < 0 && !c.SameWriterBetween(record.Id, listedAt)) return (ChangeVerdict.Approved, "after the record it names");
                break;
        }
        return (ChangeVerdict.Refused, "the record it says it supersedes is not this user's record before it (an approval used again, or a change made over a newer one)");
    }

    private static (ChangeVerdict Verdict, string Words) Admin(LogEntry entry, RegisterUser record, UserChangeProof proof, UserTrustContext c)
    {
        var adminId = proof.AdminId;
        var admin = proof.AdminName ?? adminId;
        var content = UserChangeProof.SignedContent(record, proof.Predecessor, proof.MadeOn);
        var before = c.UserBefore(adminId);
        var now = c.UserNow(adminId);
        // Self-attachment applies only when the signer is the user being changed and the record
        // carries a key. Otherwise it falls through to the ordinary admin check.
        if (adminId == record.Id && record.Approval is { } key)
        {
            var bearer = before ?? now;
            // Only a holder with no key yet may attach one, which is what limits this to once.
            if (bearer is not null && bearer.Approval is null)
            {
                if (before is null || before.Approval is not null || now is null || !now.Active || now.Role != UserRole.Admin || now.Approval is not null
                    || bearer is null || !bearer.Active || bearer.Role != UserRole.Admin || !record.Active || record.Role != UserRole.Admin
                    || (!(bearer with { Approval = key }).SameAs(record) && !(now with { Approval = key }).SameAs(record))
                    || !AdminApprovalKeys.Verify(key, "user-approval", content, proof.Signature))
                    return (ChangeVerdict.Refused, admin + " may attach an approval key to their own record once, changing nothing else");
                return (ChangeVerdict.Approved, admin + "'s own approval key, attached once");
            }
        }
        // Known earlier but absent now is refused. Never seen at all is held until the user list
        // catches up.
        if (now is null)
        {
            if (before is not null) return (ChangeVerdict.Refused, admin + " is not an active admin on this register now");
            return (ChangeVerdict.Pending, admin + " is not on this register's user list yet, so their approval cannot be checked here");
        }
        // The signer must be an active admin on this register now; the signature is judged
        // against the approval keys their records here hold.
        if (now is null || !now.Active || now.Role != UserRole.Admin)
        {
            // Tries every key the signer has held, including KeysOf, only to tell a genuine but
            // out-of-office signature from a forged one. The verdict stays Refused either way.
            _disputed = new[] { before?.Approval, now.Approval }.Concat(c.KeysOf(adminId)).OfType<string>().Distinct().ToList()
                .Any(k => AdminApprovalKeys.Verify(k, "user-approval", content, proof.Signature));
            return (ChangeVerdict.Refused, admin + " is not an active admin on this register now");
        }
        // Either the earlier or the current key may fit. A key replaced after signing still
        // verifies.
        var keys = new[] { before?.Approval, now.Approval }.OfType<string>().Distinct().ToList();
        // An admin with no key yet is held, not refused, since a later delivery may bring the key.
        if (keys.Count == 0) return (ChangeVerdict.Pending, admin + "'s record here has no approval key yet");
        if (!keys.Any(k => AdminApprovalKeys.Verify(k, "user-approval", content, proof.Signature))) return (ChangeVerdict.Refused, "it does not carry " + admin + "'s approval: no admin PIN was typed for it, or the user's record was altered");
        return (ChangeVerdict.Approved, "approved by " + admin);
    }

    private static bool AnyActiveAdmin(IEnumerable<RegisterUser?> users) => users.Any(u => u is { Role: UserRole.Admin, Active: true });

    /// <summary>
    /// An active admin in either the earlier or the current user list is enough to refuse.
    /// </summary>
    private static (ChangeVerdict Verdict, string Words) NoAdmin(UserTrustContext c)
        => AnyActiveAdmin(c.AllBefore()) || AnyActiveAdmin(c.AllNow()) ? (ChangeVerdict.Refused, "it says the shop had no admin, and this register knows one") : (ChangeVerdict.Approved, "made while the shop had no admin");

    private static (ChangeVerdict Verdict, string Words) SitePinReset(LogEntry entry, RegisterUser record, UserChangeProof proof, UserTrustContext c)
    {
        var grant = proof.Site;
        // Missing licence terms hold the change. A later delivery may supply them.
        if (c.Site is null) return (ChangeVerdict.Pending, "this register holds no licence terms to check GALBERIX's word with");
        var signer = SignerOf(entry, c.List);
        if (signer is null) return (ChangeVerdict.Refused, "it is not signed by a key of its register on this register's list");
        var check = PinResetGrant.Verify(grant, c.Site.Keys, c.Site.CustomerKey, signer);
        // Only an unknown site key is treated as "not yet". Every other grant fault refuses.
        if (check.Problem == PinResetProblem.UnknownKey) return (ChangeVerdict.Pending, "GALBERIX's word for it cannot be checked here yet: " + check.Words);
        if (!check.Good) return (ChangeVerdict.Refused, "GALBERIX's word for it does not check out: " + check.Words);
        var confirmed = check.Grant!;
        // GALBERIX's word is met by ONE change: a second written one with the same grant is refused,
        // whether or not its payload differs — the bytes of a change are not promised equal,
        // so "its payload differs" would admit a replay run through the program again.
        if (entry.RecordedAt < confirmed.IssuedAt - WrittenAllowance || entry.RecordedAt > confirmed.ExpiresAt + WrittenAllowance) return (ChangeVerdict.Refused, "GALBERIX's word for it does not check out: " + PinResetGrant.Explain(PinResetProblem.Expired));
        if (c.GrantUsedBefore(grant.Text)) return (ChangeVerdict.Refused, "GALBERIX's word for it does not check out: " + PinResetGrant.Explain(PinResetProblem.Used));
        // The grant allows the PIN and nothing else: the record must be an active user this
        // register knows, differing only in its PIN and approval key.
        var made = proof.MadeOn;
        // With no MadeOn list, the earlier and current records are compared. An empty list leaves
        // only the current record.
        var shows = (made is null
            ? new[] { c.UserBefore(record.Id), c.UserNow(record.Id) }
            : [(made.Count > 0 ? c.MadeOn(record.Id, made) : null), c.UserNow(record.Id)])
            .Where(u => u is not null).Cast<RegisterUser>();
        // The known record is overlaid with the new PIN and approval key. Any other difference
        // fails SameAs, and the new record must itself be active.
        if (!record.Active || !shows.Any(p => p.Active && (p with { Pin = record.Pin, Approval = record.Approval }).SameAs(record))) return (ChangeVerdict.Refused, "GALBERIX's word sets a PIN again, and this record changes more than the PIN of a user this register knows");
        return (ChangeVerdict.Approved, "on GALBERIX's site's word (" + confirmed.Who + ")");
    }

    private static (ChangeVerdict Verdict, string Words) Carried(RegisterUser record, UserChangeProof proof, UserTrustContext c)
    {
        // Carried records are judged only while a roll-back is in progress here.
        if (!c.InRollBack) return (ChangeVerdict.Refused, "a carried record counts only in a generation a roll-back began");
        var source = proof.Source;
        if (!record.SameAs(source.Record)) return (ChangeVerdict.Refused, "a carried record is not the record it says it was carried from");
        // The shop's record is coming back where it was before: it counts only where the
        // record it was carried from is held already, and is still the user's record there.
        if (!c.SourceHeld(source.Id, source.Record) || !record.SameAs(c.UserNow(record.Id))) return (ChangeVerdict.Refused, "a carried record counts only where the record it carries is held already");
        return (ChangeVerdict.Approved, "carried forward: this register holds that record already");
    }

    private static string? SignerOf(LogEntry entry, RegisterList list)
    {
        var registered = list.Find(entry.Station);
        if (registered is null) return null;
        // Keys with Revoked exactly false are tried first. Revoked or unknown keys are still tried
        // after them.
        foreach (var key in registered.Keys.OrderBy(k => k.Revoked != false ? 1 : 0))
        {
            var identity = new RegisterIdentity(entry.Station, key.PublicKey);
            if (entry.SignedBy(identity)) return identity.Fingerprint;
        }
        return null;
    }
}
