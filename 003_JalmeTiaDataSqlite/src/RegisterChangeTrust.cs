using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Decides whether an entry in this register's log may change a record in the list of registers,
/// judged on the record and the proof it carries.
/// </summary>
/// <remarks>
/// <para>
/// A record that changes the list has to carry proof that it was allowed: the approval signature
/// of an admin on this register, the vendor's licence for the key it admits, or the vendor's signed
/// instruction to retire a register. A proof that cannot be checked yet leaves the entry pending
/// rather than refused.
/// </para>
/// <para>
/// A record that is carried forward after a roll-back may only restate or narrow what the list and
/// the records it was carried from already give: it admits, revokes, retires or renames nothing on
/// its own.
/// </para>
/// <para>
/// A founding record with no proof is accepted while the list is still empty, or when the rule is
/// not in force.
/// </para>
/// </remarks>
public static class RegisterChangeTrust
{
    /// <summary>
    /// Whether this register's log may change the list in this way, and if not, why not.
    /// </summary>
    /// <param name="record">The record the entry writes.</param>
    /// <param name="entry">The entry itself: its place in the log decides whose approval counts.</param>
    /// <param name="before">The list as this register's log knows it before this entry.</param>
    /// <param name="userAt">The user with the given id as of the given place in the log (null when there was none).</param>
    /// <param name="userNow">The user with the given id now (null when there is none).</param>
    /// <param name="site">The vendor's signed terms for this machine, or null when this register holds none.</param>
    /// <param name="carry">This register's state under the rule and its roll-back point; null means the rule is in force with no roll-back.</param>
    public static (ChangeVerdict Verdict, string Why) Check(RegisterRecord record, LogEntry entry, RegisterList before,
        Func<string, EntryOrder, RegisterUser?> userAt, Func<string, RegisterUser?> userNow, SiteTrust? site, CarryContext? carry = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(userAt);
        ArgumentNullException.ThrowIfNull(userNow);
        // No carry context means the rule is in force and there is no roll-back point, so any
        // carried record is refused below.
        carry ??= new CarryContext(true, null);

        var proof = record.Proof;
        if (proof is null)
        {
            // Without proof only the founding entry passes, and only while the list is empty or
            // the rule is off; every later proofless record is refused.
            if (RegisterTrust.IsFounding(entry) && (before.IsEmpty || !carry.RuleOn)) return (ChangeVerdict.Approved, "the founding record");
            return (ChangeVerdict.Refused, "it carries no admin approval and no word from GALBERIX's site");
        }
        var shape = proof.Problem();
        // A malformed proof is refused before its kind is looked at, so the branches below may
        // assume its fields are present.
        if (shape is not null) return (ChangeVerdict.Refused, "its proof is not one this program can check (" + shape + ")");

        // The entry's Lamport clock, station and sequence fix which version of the admin counts.
        var at = new EntryOrder(entry.Lamport, entry.Station, entry.Seq);
        switch (proof.Kind)
        {
            case "admin":
                return Admin(record, at, proof, userAt, userNow);
            case "site-licence":
                return SiteLicence(record, proof, site, entry.RecordedAt);
            case "site-instruction":
                return SiteInstruction(record, record.Keys, proof, site);
            case "carried":
                return Carried(record, before, proof, userAt, userNow, site, carry);
            default:
                return (ChangeVerdict.Refused, "'" + proof.Kind + "' is not a kind of proof this program knows");
        }
    }

    /// <summary>
    /// The record was approved by an admin by PIN: it has to carry that admin's approval signature
    /// over the record, and, when it also carries one over the record it supersedes followed by the
    /// record, that one has to check out as well. <paramref name="at"/> is the entry's place in the
    /// log, so the admin is looked up as they were when it was written.
    /// </summary>
    private static (ChangeVerdict Verdict, string Why) Admin(RegisterRecord record, EntryOrder at, RegisterChangeProof proof,
        Func<string, EntryOrder, RegisterUser?> userAt, Func<string, RegisterUser?> userNow)
    {
        var onThis = AdminApproval(proof.AdminId!, proof.AdminName, "register-approval", record.SignedContent(), proof.Signature!, at,
            userAt, userNow);
        // The second signature is checked only when the first passes and a bound signature is
        // present; without one the approval over the record alone is enough.
        if (onThis.Verdict != ChangeVerdict.Approved || proof.Bound is null) return onThis;
        // The second signature covers the content the record replaces followed by the record's own.
        var binding = RegisterChangeProof.BoundContent(record, proof.Predecessor);
        var onBoth = AdminApproval(proof.AdminId!, proof.AdminName, "register-approval", binding, proof.Bound, at, userAt, userNow,
            "the record or the record it supersedes");
        // Both signatures have to pass; the verdict reported is the one over the record itself.
        return onBoth.Verdict != ChangeVerdict.Approved ? onBoth : onThis;
    }

    /// <summary>
    /// Whether <paramref name="signature"/> is the approval of the admin <paramref name="adminId"/> over
    /// <paramref name="content"/>, checked against that user as they were at <paramref name="at"/> and as
    /// they are now. Pending when the user is not known here, or has no approval key yet.
    /// </summary>
    public static (ChangeVerdict Verdict, string Why) AdminApproval(string adminId, string? adminName, string purpose, string content, string signature,
        EntryOrder at, Func<string, EntryOrder, RegisterUser?> userAt, Func<string, RegisterUser?> userNow, string what = "the record")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminId);
        ArgumentNullException.ThrowIfNull(userAt);
        ArgumentNullException.ThrowIfNull(userNow);
        var name = adminName ?? adminId;
        var then = userAt(adminId, at);
        var now = userNow(adminId);
        if (then is null && now is null)
            return (ChangeVerdict.Pending, name + " is not on this register's user list yet, so their approval cannot be checked here");

        string? why = null;
        var undecided = true;
        // The user as of the entry and the user now are both checked; Distinct drops the second
        // when both lookups yield the same user, so one record is not judged twice.
        foreach (var user in new[] { then, now }.Where(u => u is not null).Distinct())
        {
            // A user who is inactive or not an admin at either point settles the verdict as
            // refused unless the other point verifies the signature, which returns approval at
            // once.
            if (user is null || !user.Active || user.Role != UserRole.Admin)
            {
                why ??= name + " is not an active admin on this register";
                undecided = false;
            }
            else if (user.Approval is not { } approvalKey)
            {
                // A missing approval key leaves the answer undecided, so with no other usable
                // record the entry is held pending rather than refused.
                why ??= name + "'s record here has no approval key yet (their PIN was set before it had one)";
            }
            else
            {
                undecided = false;
                if (AdminApprovalKeys.Verify(approvalKey, purpose, content, signature)) return (ChangeVerdict.Approved, "approved by " + name);
                // Only the first reason found is kept, so the "then" record's reason wins over the
                // "now" record's.
                why ??= $"it does not carry {name}'s approval: no admin PIN was typed for it, or {what} was altered";
            }
        }
        // Pending only when neither user record could be judged; any inactive, non-admin or failed
        // signature makes it refused.
        return undecided ? (ChangeVerdict.Pending, why!) : (ChangeVerdict.Refused, why!);
    }

    /// <summary>
    /// The record was let through under the vendor's licence for the key it admits. The licence has
    /// to check out, be for that key, be for this register's station (or any), and have run on the
    /// day the record was written, when that is known. The record has to admit exactly that one key
    /// and neither retire nor revoke anything.
    /// </summary>
    private static (ChangeVerdict Verdict, string Why) SiteLicence(RegisterRecord record, RegisterChangeProof proof, SiteTrust? site, DateTimeOffset? at)
    {
        if (site is null) return (ChangeVerdict.Pending, "this register holds no licence terms to check GALBERIX's word with");
        if (record.IsRetired || record.Current is not { } key) return (ChangeVerdict.Refused, "GALBERIX's licence for a key vouches for admitting that key, not for retiring or revoking a register");
        var name = RegisterRecord.DefaultName(record.Station);
        if (record.Keys.Count != 1) return (ChangeVerdict.Refused, $"GALBERIX's licence for a key vouches for letting a new register in with that one key, and the record gives {name} {record.Keys.Count} keys");
        // The licence is matched against the fingerprint of the one key the record admits; the
        // checks above guarantee there is exactly one.
        string fingerprint = new RegisterIdentity(1, key.PublicKey).Fingerprint;

        var licence = Licence.Check(proof.Site, site.Keys, site.CustomerKey, fingerprint);
        if (!licence.Good) return (ChangeVerdict.Refused, "GALBERIX's word for it does not check out: " + licence.Words);

        // A licence for station 0 is for any station.
        if (licence.Licence!.Station != 0 && licence.Licence.Station != record.Station)
            return (ChangeVerdict.Refused, string.Create(CultureInfo.InvariantCulture, $"GALBERIX's licence is for Register {licence.Licence.Station}, and the record lets that computer in as {name}"));
        // The record's date may fall up to one day before the licence was issued, and must be
        // before it stops running; with no date, as for a carry's source, the dates are not
        // checked.
        if (at is { } when && (when < licence.Licence.IssuedAt - TimeSpan.FromDays(1) || when >= licence.Licence.ValidUntilAt))
            return (ChangeVerdict.Refused, string.Create(CultureInfo.InvariantCulture, $"the record is dated {when:yyyy-MM-dd HH:mm}, outside the days GALBERIX's licence for that computer ran ({licence.Licence.Issued} to {licence.Licence.ValidUntil})"));

        return (ChangeVerdict.Approved, "on GALBERIX's site's word: the owner added that computer to this shop");
    }

    /// <summary>
    /// Whether this record admits a register that none of the earlier records had, neither by its
    /// station nor by any of its keys.
    /// </summary>
    internal static bool FreshAdmission(RegisterRecord record, IEnumerable<RegisterRecord> earlier)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(earlier);
        var keys = record.Keys.Select(k => k.PublicKey).ToHashSet(StringComparer.Ordinal);
        // Matching on station or on any one key is enough to count the register as already known.
        return !earlier.Any(r => r.Station == record.Station || r.Keys.Any(k => keys.Contains(k.PublicKey)));
    }

    /// <summary>
    /// The record was let through by the vendor's signed instruction to retire a register. The
    /// instruction has to check out, be a retirement, name the record it supersedes, and name one of
    /// the record's keys; the record has to retire the register and revoke that key.
    /// </summary>
    private static (ChangeVerdict Verdict, string Why) SiteInstruction(RegisterRecord record, IReadOnlyList<RegisterKey>? keys, RegisterChangeProof proof, SiteTrust? site)
    {
        if (site is null) return (ChangeVerdict.Pending, "this register holds no licence terms to check GALBERIX's word with");
        var check = JalmeTia.Core.Site.SiteInstruction.Verify(proof.Site!, site.Keys, site.CustomerKey);
        if (check.Problem != LicenceProblem.None || check.Instruction is not { } told) return (ChangeVerdict.Refused, "GALBERIX's instruction does not check out: " + LicenceCheck.Explain(check.Problem));
        if (told.Action != "retire-register") return (ChangeVerdict.Refused, "GALBERIX's instruction is to " + told.Action + ", not to retire a register");
        // "none" as the superseded record marks an instruction signed for a register that did not
        // yet hold this one, so it cannot retire it here.
        if (told.Predecessor == "none") return (ChangeVerdict.Refused, "GALBERIX's instruction names no record it supersedes: the register it was signed for did not have that register");
        var named = keys is null ? null : keys.FirstOrDefault(k => string.Equals(new RegisterIdentity(1, k.PublicKey).Fingerprint, told.Register, StringComparison.Ordinal));
        if (named is null) return (ChangeVerdict.Refused, "GALBERIX's instruction names a register key that is not " + RegisterRecord.DefaultName(record.Station) + "'s on the record");
        // The key the instruction names must be revoked in this record and the record must be
        // retired; retiring with that key left live is refused.
        if (!record.IsRetired || record.Keys.FirstOrDefault(k => k.PublicKey == named.PublicKey) is not { Revoked: true }) return (ChangeVerdict.Refused, "GALBERIX's instruction is to retire that register, and the record does not");
        return (ChangeVerdict.Approved, "on GALBERIX's site's instruction");
    }

    /// <summary>
    /// Why the vendor's retirement instruction on <paramref name="record"/> cannot narrow
    /// <paramref name="held"/>, or null when it can: there has to be a held record, the instruction
    /// has to name one of its keys, and the record may not widen it.
    /// </summary>
    internal static string? SiteRetirementNarrows(RegisterRecord record, RegisterRecord? held)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (held is null) return "GALBERIX's instruction retires " + RegisterRecord.DefaultName(record.Station) + ", which no record before it had";
        // A missing or unparseable instruction leaves the name null, which is treated the same as
        // naming a key the held record lacks.
        string? named = JalmeTia.Core.Site.SiteInstruction.Parse(record.Proof?.Site?.Text)?.Register;
        if (named is null || !held.Keys.Any(k => string.Equals(new RegisterIdentity(1, k.PublicKey).Fingerprint, named, StringComparison.Ordinal)))
            return "GALBERIX's instruction names a register key that is not " + RegisterRecord.DefaultName(record.Station) + "'s";
        return Widens(record, held);
    }

    /// <summary>
    /// A carried record may only NARROW what the latest record before it carries: restate it,
    /// drop something, or retire/revoke. Admitting a key the chain never knew, reviving one,
    /// or un-retiring the register is refused.
    /// </summary>
    private static (ChangeVerdict Verdict, string Why) Narrows(RegisterRecord record, RegisterList before)
    {
        var held = before.Find(record.Station);
        if (held is null) return (ChangeVerdict.Refused, "it carries forward " + RegisterRecord.DefaultName(record.Station) + ", which this register's list never had");
        var widened = Widens(record, held);
        return widened is null ? (ChangeVerdict.Approved, "narrows or restates") : (ChangeVerdict.Refused, widened);
    }

    private static string? Widens(RegisterRecord record, RegisterRecord held)
    {
        foreach (var key in record.Keys)
        {
            // Keys are matched by exact public-key text.
            var heldKey = held.Keys.FirstOrDefault(k => string.Equals(k.PublicKey, key.PublicKey, StringComparison.Ordinal));
            if (heldKey is null) return "it admits a key " + RegisterRecord.DefaultName(record.Station) + " never had: a carry forward admits nothing";
            if (heldKey.Revoked && !key.Revoked) return "it brings back a key of " + RegisterRecord.DefaultName(record.Station) + "'s that was revoked: a carry forward un-revokes nothing";
        }
        // Dropping keys is not caught here; Carried refuses that separately.
        if (held.IsRetired && !record.IsRetired) return "it un-retires " + RegisterRecord.DefaultName(record.Station) + ": a carry forward un-retires nothing";
        return null;
    }

    private static (ChangeVerdict Verdict, string Why) Carried(RegisterRecord record, RegisterList before, RegisterChangeProof proof,
        Func<string, EntryOrder, RegisterUser?> userAt, Func<string, RegisterUser?> userNow, SiteTrust? site, CarryContext carry)
    {
        var name = RegisterRecord.DefaultName(record.Station);
        // Carrying forward is allowed only within a generation that a roll-back began.
        if (carry.Point is null) return (ChangeVerdict.Refused, "it is carried forward, and no roll-back began this register's generation: nothing is carried outside one");
        // Each record it claims to be carried from has to carry its own approval; only those that
        // check out can justify this one.
        var justified = new List<RegisterRecord>();
        foreach (var source in proof.Sources ?? [])
        {
            // One source for another station refuses the whole record, even if other sources are
            // good.
            if (source.Record.Station != record.Station)
                return (ChangeVerdict.Refused, "it carries a record of " + RegisterRecord.DefaultName(source.Record.Station) + " as a source for " + name);
            // A pending source makes the whole record pending; a refused source is skipped and
            // only fails to add support.
            switch (SourceVerdict(source, userAt, userNow, site, carry.RuleOn))
            {
                case (ChangeVerdict.Pending, var pending):
                    return (ChangeVerdict.Pending, "one of the records it was carried from cannot be checked here yet: " + pending);
                case (ChangeVerdict.Approved, _):
                    justified.Add(source.Record);
                    break;
            }
        }
        var held = before.Find(record.Station);
        // With no held record, at least one approved source is needed before the checks below have
        // anything to compare with.
        if (held is null && justified.Count == 0)
            return (ChangeVerdict.Refused, proof.Sources is { Count: > 0 }
                ? "it carries forward " + name + ", which this register's list never had, and none of the records it was carried from checks out here"
                : "it carries forward " + name + ", which this register's list never had");

        // Against a record the list already holds, the carried record may only narrow.
        if (held is not null) switch (Narrows(record, before))
        {
            case (ChangeVerdict.Refused, var apart): return (ChangeVerdict.Refused, apart);
        }
        // It keeps every key the list already holds for the register.
        if (held is not null && held.Keys.FirstOrDefault(k => !record.Keys.Any(r => string.Equals(r.PublicKey, k.PublicKey, StringComparison.Ordinal))) is { } dropped)
            return (ChangeVerdict.Refused, $"it drops a key of {name}'s{(dropped.Revoked ? string.Empty : " - its current key")}: a carry forward drops nothing");

        // A retirement has to be one the list or a record it was carried from gives, at a point
        // between the roll-back point and the latest one given.
        var settled = carry.Point.GetValueOrDefault(record.Station);
        if (record.Retired is { } retired)
        {
            // Retirements are compared with LastSeq zeroed, so only the point may differ between
            // versions; any other difference in the retirement leaves it unvouched.
            var vouched = Versions(held, justified).Select(v => v.Retired).Where(r => r is not null && r with { LastSeq = 0 } == retired with { LastSeq = 0 }).Select(r => r!).ToList();
            if (vouched.Count == 0) return (ChangeVerdict.Refused, "it retires " + name + ", and no record it was carried from retires it so: a carry forward retires nothing on its own");
            // The earliest point accepted is the lower of the roll-back point for this station and
            // the earliest retirement point any version gives, so a carried retirement can sit
            // earlier than every version only as far as the roll-back allows. Example: roll-back
            // point 40, versions retiring at 55 and 60 give 40.
            var upper = Math.Min(settled, vouched.Min(r => r.LastSeq));
            // The latest point accepted is the one the list already holds when it holds a
            // retirement, otherwise the latest any version gives; with versions at 55 and 60 and
            // no held retirement, the record may say 40 to 60.
            var lower = held?.Retired is { } latest ? latest.LastSeq : vouched.Max(r => r.LastSeq);
            if (retired.LastSeq < upper || retired.LastSeq > lower)
                return (ChangeVerdict.Refused, $"it moves the retirement point of {name} to {retired.LastSeq}, which neither this register's list, a record it was carried from, nor the roll-back gives");
        }
        foreach (var key in record.Keys)
        {
            // Each key has to appear in the held record or an approved source; live keys need no
            // more.
            var vouched = Versions(held, justified).Select(v => v.Keys.FirstOrDefault(k => string.Equals(k.PublicKey, key.PublicKey, StringComparison.Ordinal))).Where(k => k is not null).Select(k => k!).ToList();
            if (vouched.Count == 0) return (ChangeVerdict.Refused, $"it admits a key {name} never had: a carry forward admits nothing on its own");
            if (!key.Revoked) continue;
            var killed = vouched.Where(k => k.Revoked).ToList();
            if (killed.Count == 0) return (ChangeVerdict.Refused, $"it revokes {name}'s key, and no record it was carried from does: a carry forward revokes nothing on its own");
            // The revocation point has to lie between the roll-back point and the latest one given.
            var at = Math.Min(settled, killed.Min(k => k.LastSeq ?? 0));
            var current = held?.Keys.FirstOrDefault(k => string.Equals(k.PublicKey, key.PublicKey, StringComparison.Ordinal));
            // When the list already holds this key as revoked, its point is the upper bound even
            // if a source gives a later one; otherwise the latest point among vouching versions
            // is.
            var upper = current is not null && current.Revoked ? current.LastSeq ?? 0 : killed.Max(k => k.LastSeq ?? 0);
            if ((key.LastSeq ?? 0) < at || (key.LastSeq ?? 0) > upper)
                return (ChangeVerdict.Refused, $"it moves the revocation point of {name}'s key to {key.LastSeq ?? 0}, which neither this register's list, a record it was carried from, nor the roll-back gives");
        }
        // The name must equal, by exact text, the name of some held or approved version.
        if (!Versions(held, justified).Any(v => string.Equals(v.Name, record.Name, StringComparison.Ordinal)))
            return (ChangeVerdict.Refused, "it renames " + name + ", and no record it was carried from gives that name: a carry forward renames nothing on its own");
        return (ChangeVerdict.Approved, "carried forward");
    }

    /// <summary>
    /// Every version of the register there is to carry from: the one the list already holds, if
    /// any, then the approved records it was carried from.
    /// </summary>
    private static IEnumerable<RegisterRecord> Versions(RegisterRecord? held, IReadOnlyList<RegisterRecord> justified) =>
        held is null ? justified : justified.Prepend(held);

    /// <summary>
    /// Whether ONE record a carried record claims to be carried forward from is approved on its own
    /// proof. Without a proof it counts only when the rule is not in force.
    /// </summary>
    private static (ChangeVerdict Verdict, string Why) SourceVerdict(CarriedSource source, Func<string, EntryOrder, RegisterUser?> userAt,
        Func<string, RegisterUser?> userNow, SiteTrust? site, bool ruleOn)
    {
        var claimed = source.Record;
        if (claimed.Proof is not { } proof)
            return ruleOn ? (ChangeVerdict.Refused, "it carries no admin approval and no word from GALBERIX's site") : (ChangeVerdict.Approved, "from before the rule");
        var shape = proof.Problem();
        if (shape is not null) return (ChangeVerdict.Refused, shape);
        var at = new EntryOrder(source.Lamport, source.Station, source.Seq);
        switch (proof.Kind)
        {
            case "admin":
                return Admin(claimed, at, proof, userAt, userNow);
            case "site-licence":
                // A source has no entry date here, so the licence's dates are not checked for it.
                return SiteLicence(claimed, proof, site, null);
            case "site-instruction":
                return SiteInstruction(claimed, claimed.Keys, proof, site);
            default:
                // A source may not itself be a carried record, so carries do not chain through one
                // another.
                return (ChangeVerdict.Refused, "'" + proof.Kind + "' is not a kind of proof a carry's source can carry");
        }
    }

    /// <summary>
    /// Why an entry was held as it was not trusted, as the operator reads it.
    /// </summary>
    public static string Describe(LogEntry entry, string why) =>
        string.Create(CultureInfo.InvariantCulture, $"Register {entry.Station} #{entry.Seq} ({entry.Kind}): {why}.");
}
