using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.TimeClock;
using JalmeTia.Data;
using JalmeTia.Data.Site;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The key this register holds and the keys it once held to: who holds the
/// company data key, and how it changes.
/// </summary>
/// <remarks>
/// What the shop's records are locked with is one key for the whole shop.
/// Every change of it - a register taken out of use, a company data key
/// rolled - is itself a record, signed by the admin who made it, so each
/// change is made once and carried out by every register as it syncs.
///
/// A retired key on a register is kept until the re-seal under the new key
/// has finished, so a re-seal that stops short can be finished later.
/// </remarks>
public sealed class KeyRollDesk
{
    private PosDatabase _db;
    private CompanyKeyring _keys;
    private ISettingsStore _settings;
    private Func<DateTimeOffset> _now;
    private Func<string, AdminApprovalSigner?> _approvals;
    private Action<string> _record;
    private Func<string>? _stationName;
    private readonly SqliteKeyRollRepository _rolls;
    private readonly Lock _gate;

    // Said once each, so a register does not repeat itself on every sync.
    private readonly HashSet<string> _refused;
    private readonly HashSet<string> _waiting;
    private string? _stoppedSaid;

    private const string EnteredAgainSaid = "The lock on the shop's private data is being changed on this register just now.";
    private const string KeyRollScope = "key-roll-approval";
    private const string RollLogKind = "company-key.rolled";
    private const string KeyTakenLogKind = "company-key.taken";

    /// <summary>Every roll this register has recorded for itself or has followed.</summary>
    public SqliteKeyRollRepository Records => _rolls;

    /// <summary>How long is waited after each failed roll before it is tried again.</summary>
    public static IReadOnlyList<TimeSpan> RetryAfter { get; } = [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
    ];

    // The roll owed after a retire, kept until a later decision finds the
    // roll in the records or gives it to the admin.
    public const string OwedSetting = "key-roll-owed";

    // The key this register last rolled to.
    public const string RolledHereSetting = "company-key-rolled-here";

    private sealed record OwedRoll(
        int Station,
        string Why,
        DateTimeOffset Since,
        int Tries,
        DateTimeOffset? NextAt,
        bool RetireComing = false,
        OwedRoll? Earlier = null);

    // The approval the admin's PIN was typed for, kept for retrying the roll
    // owed after a retire: the PIN is typed once.
    private sealed record HeldApproval(
        string AdminId,
        string AdminName,
        string PublicKey,
        Func<KeyRoll, string> SignRoll,
        IDisposable Owner);

    private HeldApproval? _held;

    private enum Resealed
    {
        Written,
        Skipped,
        Unreadable,
    }

    public KeyRollDesk(
        PosDatabase db, CompanyKeyring keys, ISettingsStore settings,
        Func<DateTimeOffset> now,
        Func<string, AdminApprovalSigner?> approvals, Action<string> record,
        Func<string>? stationName = null)
    {
        _db = db;
        _keys = keys;
        _settings = settings;
        _now = now;
        _approvals = approvals;
        _record = record;
        _stationName = stationName;
        _rolls = new SqliteKeyRollRepository(db);
        _gate = new Lock();
        _refused = new HashSet<string>(StringComparer.Ordinal);
        _waiting = new HashSet<string>(StringComparer.Ordinal);
    }

    // The Lamport clock, the log tail and the roll's records are one ordered
    // sequence on a station, and one register's appends may not interleave
    // another's. A thread that is already inside must not start a second
    // operation: an inner roll would write a new key and reload the keyring
    // under the outer one. The lock is per register, not per app. True on
    // the caller's own thread while that applies.
    public bool EnteredAgain => _gate.IsHeldByCurrentThread;
    public Func<bool>? Stopping { get; set; }

    /// <summary>
    /// Whether the register has been told to close. A re-seal that has begun
    /// stops short and keeps the retired key; the next start finishes the
    /// rest (Resume).
    /// </summary>
    private bool Stopped(ref bool stopped)
    {
        if (!stopped && (Stopping?.Invoke() ?? false))
        {
            stopped = true;
        }

        return stopped;
    }

    // Why this register cannot sell now, if it cannot. Said once when it is
    // stopped, again if the reason changes.
    private ViewerCause? Stopped()
    {
        ViewerCause? cause = _db.Removal() is { } removal
            ? ViewerCause.Of(removal)
            : _db.LicenceGate?.Invoke();
        if (cause is null)
        {
            _stoppedSaid = null;
            return null;
        }

        Stopped(cause);
        return cause;
    }

    private void Stopped(ViewerCause cause)
    {
        string said = cause.Describe();
        if (_stoppedSaid == said)
        {
            return;
        }

        _stoppedSaid = said;
        _record?.Invoke("The company data key's roll waits: this register cannot sell, so nothing of its own can be written. " + said + " "
            + (cause.IsRemoval ? "It keeps the key it holds." : "It keeps the key it holds and follows the roll once it sells again."));
    }

    // The test seam: the roll is written a step at a time, and a test can
    // stop it at each step. Null in the shell.
    internal Action<string>? Checkpoint { get; set; }

    public string? CannotRoll()
    {
        // This register has not yet been caught up with the shop: a roll
        // here would be written into this register's own log before it
        // knows what the shop already decided.
        if (_db.Hold is not null)
        {
            return "This computer has not caught up with the shop yet, so it can't change the lock on the shop's private data. Try again once it has.";
        }

        if (_db.Removal() is { } removal)
        {
            return removal.Source == RemovalSource.OwnKey
                ? "This computer has a new key that the shop's register list does not name: it is a viewer and can't change the lock on the shop's private data."
                : "This register was taken out of use on " + removal.Where + ": it is a viewer and can't change the lock on the shop's private data.";
        }

        if (_db.LicenceGate?.Invoke() is { } viewer)
        {
            return viewer.Describe() + " It can't change the lock on the shop's private data: change it from a register that can sell.";
        }

        return _keys.State switch
        {
            CompanyKeyState.None => "This register has no key for the shop's private data yet, so there is no lock to change.",
            CompanyKeyState.Unreadable => "The key to the shop's private data on this register can't be opened here (the data came from another computer), so the lock can't be changed from this register.",
            CompanyKeyState.CouldNotOpen => "The key to the shop's private data could not be opened on this computer just now, so the lock can't be changed from this register until it opens. Nothing was changed.",
            _ => null,
        };
    }

    /// <summary>
    /// The shop's current lock, rolled here under the checked admin's name.
    /// The caller names the register that is to stop, if any: the retired
    /// key becomes useless to it - which is the whole point.
    /// </summary>
    public KeyRollOutcome Roll(string why, int? stolenRegister, Operator admin, AdminApprovalSigner? signer = null)
    {
        ArgumentNullException.ThrowIfNull(admin);
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        if (EnteredAgain)
        {
            throw new InvalidOperationException(EnteredAgainSaid);
        }

        // All work runs under the one per-register gate; EnteredAgain is checked first because the
        // lock is re-entrant on its own thread, and an inner roll would reload the keyring under
        // the outer one.
        using var turn = _gate.EnterScope();

        return RollAsAdmin(why, stolenRegister, admin, signer);
    }

    // The admin's signature signs the record. A signer built here is
    // disposed after the roll; a given one stays the caller's.
    private KeyRollOutcome RollAsAdmin(
        string why, int? stolenRegister, Operator admin,
        AdminApprovalSigner? signer)
    {
        string? wrong = CannotRoll();
        if (wrong is not null)
        {
            throw new InvalidOperationException(wrong);
        }

        // A roll held from before is finished first.
        FinishHeld("resumed before a new roll");
        using AdminApprovalSigner? made = signer is null ? _approvals?.Invoke(admin.Id) : null;
        AdminApprovalSigner approval = signer ?? made ?? throw new InvalidOperationException(
            admin.Name + "'s admin PIN was not typed just now, or their PIN was set before approval keys existed. Type the admin PIN again; if it still fails, set that admin's PIN again first.");

        return RollLocked(why, _ => stolenRegister, admin.Id, admin.Name,
            roll => new SignedKeyRoll(roll, approval.Sign(KeyRollScope, roll.SignedContent())),
            "by " + admin.Name);
    }

    // The record carries the site's signed instruction instead of an admin's
    // approval: GALBERIX's site is the one who asked.
    public KeyRollOutcome RollBySite(SignedText instruction, SiteInstruction told)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentNullException.ThrowIfNull(told);
        if (told.Action != "roll-key")
        {
            throw new ArgumentException("Only a roll-key instruction rolls the key.", nameof(told));
        }

        if (EnteredAgain)
        {
            throw new InvalidOperationException(EnteredAgainSaid);
        }

        using var turn = _gate.EnterScope();

        string? wrong = CannotRoll();
        if (wrong is not null)
        {
            throw new InvalidOperationException(wrong);
        }

        FinishHeld("resumed before a new roll");

        // The register named is worked out inside RollLocked from the key held at that moment, so
        // an instruction signed for a key this register has since rolled away from is refused as
        // stale.
        return RollLocked(told.Describe() ?? "", held =>
        {
            // Named in the site's own terms, checked against the key this
            // register holds.
            var (why, stale, named) = ReadInstruction(instruction, held);
            if (stale)
            {
                throw new StaleInstructionException($"GALBERIX's instruction {told.Sequence} was signed for the company data key this register held at the check-in that brought it, and the key has changed since");
            }

            if (why is not null)
            {
                throw new InvalidOperationException(why);
            }

            return named;
        }, "site", "GALBERIX's site", roll => new SignedKeyRoll(roll, string.Empty)
            { SiteInstruction = instruction }, "on GALBERIX's site's instruction");
    }

    // The roll's whole cycle, once, however it was asked for: refused where
    // it cannot be carried out, written in one transaction guarded by the
    // count of rolls seen, and re-sealed here when this register holds the
    // retired key.
    private KeyRollOutcome RollLocked(
        string why, Func<string, int?> names, string adminId, string adminName,
        Func<KeyRoll, SignedKeyRoll> sign, string byWhom)
    {
        string name = _stationName?.Invoke() ?? RegisterRecord.DefaultName(_db.Station);
        KeyRoll roll;
        string said;

        // Each pass re-reads the followed rolls and the held key, so a retry after a lost race
        // meets RolledAlready and refuses instead of rolling past a key the shop already left.
        do
        {
            var followed = Followed(_rolls.Rolls(), say: true);
            string held = _keys.KeyId
                ?? throw new InvalidOperationException("This register holds no company data key yet, so there is nothing to roll.");
            if (RolledAlready(followed, held) is { } retried)
            {
                throw new InvalidOperationException(retried);
            }

            int? stolen = names(held);
            int seen = _rolls.Count();
            var plan = _keys.PlanRoll();
            roll = new KeyRoll(KeyRolls.NextNumber(followed), plan.NewKeyId, plan.RetiredKeyId,
                KeyRoll.NewNonce(), _db.Station, _now(), why.Trim(), stolen, adminId, adminName);
            var signed = sign(roll);

            if (Refusal(signed) is { } bad)
            {
                throw new InvalidOperationException(
                    "The record of this change would not be followed by this register or the others, so it was not made: "
                    + bad
                    + " Nothing was changed.");
            }

            var now = _now();
            Checkpoint?.Invoke("deciding");

            if (_db.Write(ctx =>
            {
                // The count of rolls is read again inside the write: if another roll landed since
                // it was read as seen, nothing is appended and the loop plans the roll afresh
                // against the new records, so two rolls from one held key are never both written
                // here.
                if (SqliteKeyRollRepository.CountIn(ctx) != seen)
                {
                    return false;
                }

                // The job claim, both log entries and both wrapped keys go in one transaction: the
                // new key is never stored without its roll record, and the retired key stays
                // stored beside it so the re-seal can finish later.
                SqliteJobClaimRepository.WriteClaimIn(ctx, JobKeys.KeyRoll(plan.RetiredKeyId), name, now);
                ctx.Append(RollLogKind, PayloadJson.Write(signed));
                ctx.Append(KeyTakenLogKind, PayloadJson.Write(new KeyTaken(_db.Station, plan.NewKeyId, now, null)));
                SqliteCompanyDataKeyStore.Put(ctx, "company-data-key", plan.WrappedCurrent);
                SqliteCompanyDataKeyStore.Put(ctx, "company-data-key-retired", plan.WrappedRetired);

                return true;
            }))
            {
                break;
            }
        }
        while (true);

        // The keyring is reloaded only after the write commits; reloading before would hold a new
        // key that the records might not name.
        _keys.Reload();
        OwedRoll? after = ReadOwed();
        // A retire noted as coming for another register stays noted, without its earlier trace; a
        // noted retire for the register this roll names is answered by it and dropped.
        OwedRoll? keeping = after is { RetireComing: true } a && a.Station != roll.StolenRegister
            ? a with { Earlier = null }
            : null;
        SaveOwed(keeping);
        Forget();
        _db.SaveLocalSetting(RolledHereSetting, roll.NewKeyId);
        said = $"{roll.Describe()} - {byWhom} on {RegisterRecord.DefaultName(_db.Station)}. The other registers take the new key when they next connect.";
        _record?.Invoke(said);
        Checkpoint?.Invoke("written");
        // The re-seal runs after the roll is recorded, so a re-seal that stops short leaves the
        // roll in place and the retired key held for Resume.
        FinishHeld("rolled");

        return new KeyRollOutcome(roll, said, Status().NotTaken);
    }

    /// <summary>Whether this register follows a roll made on the site's instruction with this number.</summary>
    public bool RolledOnInstruction(int sequence)
    {
        using var turn = _gate.EnterScope();

        return Followed(_rolls.Rolls(), say: false).Any(r => r.SiteInstruction is { } signed
            && SiteInstruction.Parse(signed.Text) is { } told
            && told.Sequence == sequence);
    }

    /// <summary>
    /// Whether this register follows a roll made on a site instruction
    /// numbered after the given one.
    /// </summary>
    public bool SiteRolledAfter(int sequence)
    {
        using var turn = _gate.EnterScope();

        return Followed(_rolls.Rolls(), say: false).Any(r => r.SiteInstruction is { } signed
            && SiteInstruction.Parse(signed.Text) is { } told
            && told.Sequence > sequence);
    }

    /// <summary>
    /// A register was taken out of use on the site's word only after the key
    /// was rolled: the roll is owed again, and left to the admin.
    /// </summary>
    public void OweAfterLateSiteRetire(int station, string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        using var turn = _gate.EnterScope();

        if (_keys.State == CompanyKeyState.None || RetiredAt(station) is null)
        {
            return;
        }

        SettleNotedRetire();

        // An owed roll already standing answers this one too.
        OwedRoll? earlier = ReadOwed();
        if (earlier is null)
        {
            // Tries starts past the retry schedule and NextAt is null, so no automatic retry is
            // made: the roll waits for the admin, and OwedLine shows it.
            SaveOwed(new OwedRoll(station, why.Trim(), _now(), RetryAfter.Count + 1, null));
        }

        _record?.Invoke($"{_db.Registers().Label(station)} was taken out of use on GALBERIX's site's word only after the lock on the shop's private data was changed for it, and it may have taken the new lock from another register meanwhile: change it again in Settings > Registers with Alt-D"
            + (earlier is null ? "." : " (the change still owed after " + _db.Registers().Label(earlier.Station) + " was taken out of use answers this too)."));
    }

    /// <summary>
    /// The register is about to be taken out of use: the trace is noted
    /// before the retire, and kept until it is decided.
    /// </summary>
    public void OweBeforeRetire(int retiring, string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        using var turn = _gate.EnterScope();

        if (_keys.State == CompanyKeyState.None)
        {
            return;
        }

        SettleNotedRetire();
        // The trace already owed is kept as Earlier, so RetireNotMade or SettleNotedRetire can put
        // it back if the retire never happens.
        SaveOwed(new OwedRoll(retiring, why.Trim(), _now(), Tries: 0, NextAt: null, RetireComing: true, Earlier: ReadOwed()));
    }

    /// <summary>
    /// Decides a noted retirement: the change of key landed, is owed, or the
    /// register was never retired and the earlier trace is restored.
    /// </summary>
    public void SettleRetire()
    {
        using var turn = _gate.EnterScope();

        SettleNotedRetire();
    }

    /// <summary>
    /// The retire never took place at all: the noted trace is restored to
    /// what it showed before.
    /// </summary>
    public void RetireNotMade(int retiring)
    {
        using var turn = _gate.EnterScope();

        // matching both the register and the kind of noting
        if (ReadOwed() is { RetireComing: true } noted && noted.Station == retiring)
        {
            var registers = _db.Registers();
            // A register found retired after all is left noted, for SettleNotedRetire to decide.
            if (registers.Find(retiring) is not { IsRetired: true })
            {
                SaveOwed(noted.Earlier);
            }
        }
    }

    private void SettleNotedRetire()
    {
        if (ReadOwed() is not { RetireComing: true } noted)
        {
            return;
        }

        if (_db.Registers().Find(noted.Station) is not { IsRetired: true })
        {
            // never taken out of use after all
            SaveOwed(noted.Earlier);
            return;
        }

        if (Followed(_rolls.Rolls(), say: false).Any(r => r.Roll.StolenRegister == noted.Station))
        {
            SaveOwed(null);
            _record?.Invoke($"The lock on the shop's private data was changed after a retire ({noted.Why}): the change is in the shop's records, so nothing more is owed for it. Anything left of it on this register is finished as it opens or next syncs.");

            return;
        }

        // Tries is 1 and NextAt null: no held signer exists for a roll interrupted this way, so it
        // falls to the admin rather than the retry schedule.
        SaveOwed(noted with
        {
            RetireComing = false,
            Earlier = null,
            Tries = 1,
            NextAt = null,
        });

        _record?.Invoke($"The lock on the shop's private data was not changed after a retire ({noted.Why}): the change was interrupted before the new key was written. Change it in Settings > Registers with Alt-D.");
    }

    // Whether this register's own roll for the retired register landed
    // after the count seen. A failure to read is answered as not landed.
    private bool RollLanded(int retired, int seen)
    {
        try
        {
            // The count must have grown past the one read before the attempt, so a roll by this
            // register that was already recorded earlier is not taken for this attempt's roll.
            return _rolls.Count() > seen
                && Followed(_rolls.Rolls(), say: false).Any(r => r.Roll.StolenRegister == retired && r.Roll.RolledBy == _db.Station);
        }
        catch (Exception ex) when (ex is DbException or IOException)
        {
            return false;
        }
    }

    // The counting roll that names the retired register, or none.
    private SignedKeyRoll? RollFor(int retired)
    {
        try
        {
            var followed = Followed(_rolls.Rolls(), say: false);
            // Only a roll that counts under KeyRolls.Counts answers the retire; a roll that lost a
            // race for the same retired key does not.
            return followed.FirstOrDefault(r => r.Roll.StolenRegister == retired && KeyRolls.Counts(followed, r));
        }
        catch (Exception ex) when (ex is DbException or IOException)
        {
            return null;
        }
    }

    private void SaidChangedAlready(string why, SignedKeyRoll made)
    {
        SaveOwed(null);
        Forget();

        string follows = Stopped() is not null
            ? " This register cannot sell now, so it keeps the key it holds meanwhile."
            : " This register takes the new key from a register that holds it when the two next sync, if it has not yet.";
        _record?.Invoke($"The lock on the shop's private data was changed already after that retire ({why}), by {MadeBy(made)}: nothing more is owed "
            + "for it here." + follows);
    }

    // Where in the log the retired register's first key was recorded, if it
    // is retired and the entry is found.
    private EntryOrder? RetiredAt(int station)
    {
        if (_db.Registers().Find(station) is not RegisterRecord { IsRetired: true } record
            || record.Keys.FirstOrDefault() is not { } key
            || _db.RegisterEntryFor(key.PublicKey) is not { } entry)
        {
            return null;
        }

        return new EntryOrder(entry.Lamport, entry.Station, entry.Seq);
    }

    // Which register made a change this register holds a roll of - with
    // whose instruction, when a site said so.
    private string MadeBy(SignedKeyRoll made)
        => _db.Registers().Label(made.Roll.RolledBy) + (made.SiteInstruction is null ? "" : " on GALBERIX's site's instruction");

    private void SaidLandedUnfinished(string why, Exception failed)
    {
        SaveOwed(null);
        Forget();

        _record?.Invoke($"The lock on the shop's private data was changed after a retire ({why}), but locking this register's own private data "
            + $"with the new key did not finish: {failed.Message} It is finished as this register next opens, or after its next sync.");
    }

    /// <summary>
    /// A retire's own roll. When it cannot be made right now, it is owed
    /// and retried on its schedule with the admin's signer, which is then
    /// kept (keptSigner) until the roll lands or is given to the admin.
    /// </summary>
    public KeyRollOutcome? RollAfterRetire(
        string why, int retired, Operator admin, AdminApprovalSigner? signer, out bool keptSigner)
    {
        ArgumentNullException.ThrowIfNull(admin);
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        keptSigner = false;
        if (EnteredAgain)
        {
            throw new InvalidOperationException(EnteredAgainSaid);
        }

        using var turn = _gate.EnterScope();

        // no key yet: nothing to roll
        if (_keys.State == CompanyKeyState.None)
        {
            SaveOwed(null);
            return null;
        }

        // The count is taken before the attempt so a failure after the write committed, such as
        // during the re-seal, can be told from one before it.
        int seen = _rolls.Count();
        try
        {
            return RollAsAdmin(why, retired, admin, signer);
        }
        catch (Exception ex) when (IsRollFailure(ex))
        {
            // The roll landed and only the re-seal failed: nothing is owed, and the retired key
            // stays held for the next start or sync to finish.
            if (RollLanded(retired, seen))
            {
                SaidLandedUnfinished(why.Trim(), ex);
                return null;
            }

            if (RollFor(retired) is { } made)
            {
                SaidChangedAlready(why.Trim(), made);
                return null;
            }

            var now = _now();
            // First retry is RetryAfter[0] after now; later ones are measured from Since, not from
            // the last try.
            SaveOwed(new OwedRoll(retired, why.Trim(), now, 1, now + RetryAfter[0]));
            Forget();
            // kept for the retries, checked against the admin's record then
            if (signer is not null)
            {
                // The held approval owns the signer and disposes it in Forget, which is why
                // keptSigner tells the caller not to dispose it.
                _held = new HeldApproval(
                    admin.Id, admin.Name, signer.PublicKey,
                    roll => signer.Sign(KeyRollScope, roll.SignedContent()),
                    signer);
                keptSigner = true;
            }

            _record?.Invoke($"The lock on the shop's private data was not changed after a retire ({why.Trim()}): {ex.Message} It is tried again by itself.");

            return null;
        }
    }

    /// <summary>Tries the owed roll again when it is due; what was said, if it was made.</summary>
    public string? RetryOwed()
    {
        if (EnteredAgain)
        {
            return null;
        }

        using var turn = _gate.EnterScope();

        return RetryOwedLocked();
    }

    private string? RetryOwedLocked()
    {
        OwedRoll? owed = ReadOwed();
        if (owed is null || owed.RetireComing)
        {
            return null;
        }

        var followed = Followed(_rolls.Rolls(), say: false);
        // A counting roll that names the owed register settles the debt whichever register made
        // it.
        if (followed.FirstOrDefault(r => r.Roll.StolenRegister == owed.Station && KeyRolls.Counts(followed, r)) is { } already)
        {
            SaidChangedAlready(owed.Why, already);
            return null;
        }

        // A roll made after the retire covers it, whoever it named.
        EntryOrder? retiredAt = RetiredAt(owed.Station);
        // Where the retire's log entry is found, a later roll is judged by log order; otherwise by
        // the roll's time against when the debt began.
        if (followed.FirstOrDefault(r => KeyRolls.Counts(followed, r)
            && (retiredAt is { } at ? r.Order.CompareTo(at) > 0 : r.Roll.At > owed.Since)) is { } since)
        {
            SaveOwed(null);
            Forget();
            _record?.Invoke($"The lock on the shop's private data was changed since that retire ({owed.Why}), by {MadeBy(since)}: nothing more is owed for it here.");
            return null;
        }

        if (owed.NextAt is not { } due)
        {
            return null;
        }

        HeldApproval? held = _held;
        if (held is null)
        {
            // Without a held signer, after a restart for example, NextAt is cleared so the roll
            // shows as waiting for the admin.
            SaveOwed(owed with { NextAt = null });
            _record?.Invoke("The lock on the shop's private data still needs changing after a retire (" + owed.Why + "): change it in Settings > Registers with Alt-D.");
            return null;
        }

        if (_now() < due)
        {
            return null;
        }

        // The held public key must still be the admin's current approval key; a reset PIN or a
        // deactivated admin ends the retries and drops the signer.
        if (CurrentApprovalKey(held.AdminId) != held.PublicKey)
        {
            SaveOwed(owed with { NextAt = null });
            Forget();
            _record?.Invoke($"The lock on the shop's private data was not changed after a retire ({owed.Why}): {held.AdminName}'s PIN was set again, or the admin turned off, since. Change it in Settings > Registers with Alt-D.");
            return null;
        }

        // A register behind the shop's key waits for it, up to the last retry.
        if (Status().Behind && _now() < owed.Since + RetryAfter[RetryAfter.Count - 1])
        {
            return null;
        }

        int seen = _rolls.Count();
        try
        {
            string? wrong = CannotRoll();
            if (wrong is not null)
            {
                throw new InvalidOperationException(wrong);
            }

            FinishHeld("resumed before a new roll");

            return RollLocked(owed.Why, _ => owed.Station, held.AdminId, held.AdminName,
                roll => new SignedKeyRoll(roll, held.SignRoll(roll)),
                "by " + held.AdminName + ", tried again").Said;
        }
        catch (Exception ex) when (IsRollFailure(ex))
        {
            if (RollLanded(owed.Station, seen))
            {
                SaidLandedUnfinished(owed.Why, ex);
                return null;
            }

            if (RollFor(owed.Station) is { } made)
            {
                SaidChangedAlready(owed.Why, made);
                return null;
            }

            int tries = owed.Tries + 1;
            // With three delays, tries 2 and 3 are due at Since + 5 and + 15 minutes; a fourth
            // failure gives up and leaves the roll to the admin.
            bool givenUp = tries > RetryAfter.Count;
            SaveOwed(owed with
            {
                Tries = tries,
                NextAt = givenUp ? null : owed.Since + RetryAfter[tries - 1],
            });
            if (givenUp)
            {
                Forget();
                _record?.Invoke($"The lock on the shop's private data still could not be changed after a retire ({owed.Why}): {ex.Message} Change it in Settings > Registers with Alt-D.");
            }

            return null;
        }
    }

    /// <summary>The line shown while an owed roll waits for the admin.</summary>
    public string? OwedLine()
    {
        if (_db.Removal() is not null || _db.LicenceGate?.Invoke() is not null)
        {
            return null;
        }

        if (ReadOwed() is not { NextAt: null, RetireComing: false } owed)
        {
            return null;
        }

        return "The lock on the shop's private data still needs changing after " + _db.Registers().Label(owed.Station) + " was taken out of use: change it here with Alt-D.";
    }

    // The failures a roll can meet in being made: a rule of the roll, the
    // database, the file system or the key itself.
    private static bool IsRollFailure(Exception ex)
         => ex is InvalidOperationException or ArgumentException or DbException or IOException or CryptographicException;

    private OwedRoll? ReadOwed()
    {
        string? text = _db.LocalSetting(OwedSetting);
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        try
        {
            // A setting that no longer parses reads as nothing owed.
            return JsonSerializer.Deserialize<OwedRoll>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void SaveOwed(OwedRoll? owed)
         => _db.SaveLocalSetting(OwedSetting, owed is null ? null : JsonSerializer.Serialize(owed));

    private void Forget()
    {
        var held = _held;
        if (held is not null)
        {
            _held = null;
            held.Owner.Dispose();
        }
    }

    public void ForgetApproval()
    {
        using var turn = _gate.EnterScope();

        Forget();
    }

    // The approval key the admin's record holds now, or null when the admin
    // is no active admin or the record cannot be read.
    private string? CurrentApprovalKey(string adminId)
    {
        if (new SqliteUserRepository(_db).All().FirstOrDefault(u => u.Id == adminId)
            is not { Active: true, Role: UserRole.Admin, Approval: { } record })
        {
            return null;
        }

        try
        {
            return AdminApprovalKeys.Parse(record).Item3;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Starts work left over from before: a noted retire, an unfinished re-seal, an owed roll.</summary>
    public bool Resume()
    {
        if (EnteredAgain)
        {
            return false;
        }

        using var turn = _gate.EnterScope();

        try
        {
            SettleNotedRetire();
            bool finished = FinishHeld("resumed");
            RetryOwedLocked();
            return finished;
        }
        catch (RegisterRetiredException ex)
        {
            Stopped(ex.Cause);
            return false;
        }
    }

    /// <summary>Takes the shop's current key from a peer when this register is behind it.</summary>
    public string? CatchUp(ISyncPeer peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        if (EnteredAgain)
        {
            return null;
        }

        using var turn = _gate.EnterScope();

        try
        {
            string? said = Follow(peer);
            RetryOwedLocked();
            return said;
        }
        catch (RegisterRetiredException ex)
        {
            Stopped(ex.Cause);
            return null;
        }
    }

    private string? Follow(ISyncPeer peer)
    {
        FinishHeld("resumed");
        if (_db.Hold is not null || _keys.KeyId is not { } held)
        {
            return null;
        }

        var rolls = Followed(_rolls.Rolls(), say: true);
        string? target = KeyRolls.ShopKeyId(rolls, held);
        if (target is null || target == held)
        {
            return null;
        }

        if (Stopped() is not null)
        {
            return null;
        }

        // The winner is the counting roll that produced the shop's key, used only for its reason
        // in the message.
        var winner = rolls.First(r => r.Roll.NewKeyId == target && KeyRolls.Winner(rolls, r.Roll.RetiredKeyId) == r);
        if (peer is not ICompanyKeySource source)
        {
            return null;
        }

        byte[] key;
        try
        {
            key = source.CompanyKey();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // Keyed by peer so a refusing peer is reported once per run, not on every sync.
            if (_waiting.Add($"{peer.Register}:refused"))
            {
                _record?.Invoke($"The company data key could not be taken from Register {peer.Register}: {ex.Message}");
            }

            return null;
        }

        try
        {
            string id = CompanyKeyring.IdOf(key);
            // The peer's key is taken only when its id is the shop's current one; a peer still on
            // an older key is reported once per peer and key id.
            if (id != target)
            {
                if (_waiting.Add($"{peer.Register}:{id}"))
                {
                    _record?.Invoke($"Register {peer.Register} holds company data key id {id}, not the shop's current key (number {KeyRolls.NumberOf(rolls, target)}, id {target}): "
                        + "it has not taken the new key yet. This register waits for a register that holds it.");
                }

                return null;
            }

            _keys.TakeRolledKey(key);
        }
        finally
        {
            // The raw key bytes are zeroed whether the take succeeded, was refused or threw.
            CryptographicOperations.ZeroMemory(key);
        }

        // The take is recorded so Status can tell which registers in use still lack the shop's
        // key.
        _db.Write(ctx => ctx.Append(KeyTakenLogKind, PayloadJson.Write(new KeyTaken(_db.Station, target, _now(), peer.Register))));
        string said = $"company data key number {KeyRolls.NumberOf(rolls, target).ToString(CultureInfo.InvariantCulture)} (id {target}) taken from Register {peer.Register}: {winner.Roll.Why}";
        _record?.Invoke(said);
        Checkpoint?.Invoke("taken");
        FinishHeld("taken");

        return said;
    }

    public string? HeldKeyId => _keys.KeyId;

    /// <summary>
    /// Which key the shop's records open now, its number, and which registers
    /// in use have not taken it yet.
    /// </summary>
    public KeyRollStatus Status()
    {
        string? held = _keys.KeyId;
        var rolls = Followed(_rolls.Rolls(), say: false);
        // With no counting roll past the held key, the shop's key is taken to be the held one.
        string? shop = KeyRolls.ShopKeyId(rolls, held) ?? held;

        int count = shop is null ? 0 : KeyRolls.NumberOf(rolls, shop);
        // The list of registers yet to take it is given only when a counting roll made this key; a
        // key never rolled has no one behind it.
        IReadOnlyList<int> notTaken = shop is not null && rolls.Any(r => r.Roll.NewKeyId == shop && KeyRolls.Winner(rolls, r.Roll.RetiredKeyId) == r)
            ? KeyRolls.NotTaken(_rolls.Taken(), shop, _db.Registers().InUse.Select(r => r.Station))
            : [];

        return new KeyRollStatus(count, shop, notTaken, _keys.RetiredKeyIds.Count > 0,
            held is not null && shop != held);
    }

    /// <summary>Why a roll's record is not followed on this register, or null when it is.</summary>
    public string? Refusal(SignedKeyRoll signed)
    {
        ArgumentNullException.ThrowIfNull(signed);

        return Refusal(signed, new SqliteUserRepository(_db));
    }

    private string? Refusal(SignedKeyRoll signed, SqliteUserRepository users)
    {
        KeyRoll roll = signed.Roll;
        if (roll.Problem() is { } problem)
        {
            return problem;
        }

        if (signed.SiteInstruction is not null || roll.AdminId == "site")
        {
            return SiteRefusal(signed);
        }

        // The admin as recorded when the roll was written, and as now: either
        // one's approval holding is enough.
        RegisterUser? then = signed.Order == default(EntryOrder) ? null : users.At(roll.AdminId, signed.Order);
        RegisterUser? now = users.All().FirstOrDefault(u => u.Id == roll.AdminId);
        string? first = null;
        // Then and now may be the same record; Distinct avoids checking it twice. The first reason
        // found is the one reported.
        foreach (RegisterUser? user in new[] { then, now }.Distinct())
        {
            if (user is null)
            {
                continue;
            }

            if (Against(user, signed) is not { } why)
            {
                return null;
            }

            first ??= why;
        }

        return first ?? roll.AdminName + " is not an active admin on this register.";
    }

    private string? SiteRefusal(SignedKeyRoll signed)
    {
        if (signed.SiteInstruction is not { } instruction)
        {
            return "the record says GALBERIX's site asked for the roll, but carries no instruction from it.";
        }

        var (why, _, named) = ReadInstruction(instruction, signed.Roll.RetiredKeyId);
        if (why is not null)
        {
            return why;
        }

        if (signed.Roll.StolenRegister.HasValue && signed.Roll.StolenRegister != named)
        {
            return "the record names a register other than the one GALBERIX's instruction names.";
        }

        return null;
    }

    private (string? Why, bool Stale, int? Named) ReadInstruction(SignedText instruction, string retiredKeyId)
    {
        SiteTrust? trust = _db.SiteTrust?.Invoke();
        if (trust is null)
        {
            return ("this register holds no licence terms to check GALBERIX's instruction with.", false, null);
        }

        SiteInstructionCheck check = SiteInstruction.Verify(instruction, trust.Keys, trust.CustomerKey);
        if (!check.Good || check.Instruction is not { } told)
        {
            return ("GALBERIX's instruction on it does not check out (" + LicenceCheck.Explain(check.Problem) + ").", false, null);
        }

        if (told.Action != "roll-key")
        {
            return ("GALBERIX's instruction on it is to " + told.Action + ", not to roll the key.", false, null);
        }

        if (!string.Equals(told.Predecessor, retiredKeyId, StringComparison.Ordinal))
        {
            return ($"GALBERIX's instruction on it is to roll the company data key {told.Predecessor}, and the record rolls {retiredKeyId}.", true, null);
        }

        return (null, false, SiteInstructionDesk.Named(_db.Registers(), told)?.Station);
    }

    private static string? Against(RegisterUser user, SignedKeyRoll signed)
    {
        KeyRoll roll = signed.Roll;
        if (user is null || !user.Active || user.Role != UserRole.Admin)
        {
            return roll.AdminName + " is not an active admin on this register.";
        }

        if (user.Approval is not { } approval)
        {
            return roll.AdminName + "'s record here has no approval key (their PIN was set before approval keys existed): set their PIN again on a register that has the key.";
        }

        if (!AdminApprovalKeys.Verify(approval, KeyRollScope, roll.SignedContent(), signed.AdminApproval))
        {
            return "the record does not carry " + roll.AdminName + "'s approval: no admin PIN was typed for it.";
        }

        return null;
    }

    /// <summary>
    /// The records this register follows, with what it cannot follow said
    /// (each once).
    /// </summary>
    private List<SignedKeyRoll> Followed(IReadOnlyList<SignedKeyRoll> rolls, bool say)
    {
        var users = new SqliteUserRepository(_db);
        var followed = new List<SignedKeyRoll>(rolls.Count);
        foreach (var signed in rolls)
        {
            if (Refusal(signed, users) is { } bad)
            {
                if (say && FirstSaid(signed, bad))
                {
                    _record?.Invoke($"The roll of the company data key by Register {signed.Roll.RolledBy} (key number {signed.Roll.KeyNumber}, id {signed.Roll.NewKeyId}) is not followed here: {bad} "
                        + "It does not count on this register: the shop's key is worked out from the rolls whose approval holds here.");
                }
            }
            else
            {
                followed.Add(signed);
            }
        }

        // The same record copied twice is one roll, not two.
        return followed.DistinctBy(r => r.Roll.Nonce, StringComparer.Ordinal).ToList();
    }

    // Once per record - remembered on the register itself, so a restart
    // does not say the same record's refusal all over again.
    public const string NotFollowedSaidSetting = "key-roll-not-followed-said";
    private const int NotFollowedSaidKept = 64;

    private bool FirstSaid(SignedKeyRoll signed, string why)
    {
        // Once a run too, for when the setting cannot be written.
        if (!_refused.Add(signed.Roll.Nonce + ":" + signed.AdminApproval + ":" + why))
        {
            return false;
        }

        // Sixteen hex characters of a SHA-256 over nonce, approval and reason keep the stored list
        // short.
        string key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{signed.Roll.Nonce}\n{signed.AdminApproval}\n{why}")))[..16];
        try
        {
            List<string> said;
            try
            {
                string? text = _db.LocalSetting(NotFollowedSaidSetting);
                said = string.IsNullOrEmpty(text)
                    ? []
                    : JsonSerializer.Deserialize<List<string>>(text) ?? [];
            }
            catch (JsonException)
            {
                said = [];
            }

            if (said.Contains(key))
            {
                return false;
            }

            said.Add(key);
            // Only the last 64 keys are kept, so a very old refusal may be said again.
            _db.SaveLocalSetting(NotFollowedSaidSetting, JsonSerializer.Serialize(said.TakeLast(NotFollowedSaidKept)));
        }
        catch (Exception ex) when (ex is DbException or IOException)
        {
            // not remembered: said each run
        }

        return true;
    }

    // Why a roll from the held key is not to be made: the shop's records
    // already moved past it.
    private string? RolledAlready(IReadOnlyList<SignedKeyRoll> followed, string held)
    {
        string? shop = KeyRolls.ShopKeyId(followed, held);
        if (shop is null || shop == held)
        {
            return null;
        }

        var winner = followed.First(r => r.Roll.NewKeyId == shop && KeyRolls.Winner(followed, r.Roll.RetiredKeyId) == r);
        string by = _db.Registers().Label(winner.Roll.RolledBy);
        if (KeyRolls.Winner(followed, held) is null)
        {
            return $"The lock on the shop's private data was changed on {by} at the same time as here, and {by}'s change stands. Nothing was done; this register takes that key from the register that made it.";
        }

        return "The lock on the shop's private data was changed already, by " + by + ". Nothing was done; this register takes the new key from the register that made it.";
    }

    // Re-seals this register's data under the current key while a retired
    // key is still held, and forgets the retired key once that is done.
    private bool FinishHeld(string how)
    {
        // Nothing to finish unless the keyring is open and a retired key is still held.
        if (_keys.State != CompanyKeyState.Ready || _keys.RetiredKeyIds.Count == 0)
        {
            return false;
        }

        if (_db.Hold is not null)
        {
            _record?.Invoke("The company data key's roll waits: this computer has not caught up with the shop, so nothing of its own can be written yet.");
            return false;
        }

        if (Stopped() is not null)
        {
            return false;
        }

        string? current = _keys.KeyId;
        string retired = string.Join(", ", _keys.RetiredKeyIds);
        if (how == "resumed")
        {
            _record?.Invoke("A roll of the company data key was left unfinished on this register (retired key " + retired + " still held): finishing it.");
        }

        // Records that this register holds the current key, once, so a re-seal resumed after a
        // crash does not append it twice.
        if (!_rolls.Taken().Any(t => t.Register == _db.Station && t.KeyId == current))
        {
            _db.Write(ctx => ctx.Append(KeyTakenLogKind, PayloadJson.Write(new KeyTaken(_db.Station, current, _now(), null))));
        }

        bool stopped = false;
        bool w9 = ResealW9Key();
        var (vendors, devices, vendorsLeft) = ResealAll(ref stopped);
        var (customers, customersLeft) = ResealCustomers(ref stopped);
        int store = ResealStore();
        var (clockCodes, clockCodesLeft) = ResealClockCodes(ref stopped);
        // A stop leaves the retired key held; ForgetRetired runs only after every pass completed.
        if (stopped)
        {
            _record?.Invoke($"The re-seal under company data key id {current} stopped short as the program closes ({Count(vendors, "vendor tax ID")}, {Count(customers, "customer tax ID")}, {Count(clockCodes, "clock code")} done); the retired key ({retired}) is kept, and the next start finishes it.");
            return true;
        }

        Checkpoint?.Invoke("resealed");
        _keys.ForgetRetired();
        _record?.Invoke($"Re-sealed under company data key id {current}: {Count(vendors, "vendor tax ID")}, "
            + (customers > 0 ? Count(customers, "customer tax ID") + ", " : "")
            + (clockCodes > 0 ? Count(clockCodes, "clock code") + ", " : "")
            + Count(devices, "device secret")
            + (w9 ? ", the vendors' W-9 key and " : " and ")
            + Count(store, "mail or drive sign-in")
            + " on this register"
            + (vendorsLeft > 0 ? "; " + Count(vendorsLeft, "vendor tax ID") + " sealed under a key this register does not hold left for the register that holds it" : "")
            + (customersLeft > 0 ? "; " + Count(customersLeft, "customer tax ID") + " sealed under a key this register does not hold left for the register that holds it" : "")
            + (clockCodesLeft > 0 ? "; " + Count(clockCodesLeft, "clock code") + " sealed under a key this register does not hold left for the register that holds it" : "")
            + ". The retired key (" + retired + ") is forgotten here.");

        return true;
    }

    private static string Count(int n, string one)
        => string.Create(CultureInfo.InvariantCulture, $"{n} {one}{(n == 1 ? "" : "s")}");

    private (int Vendors, int Devices, int Unreadable) ResealAll(ref bool stopped)
    {
        int devices = ResealDevices();
        int written = 0;
        int unreadable = 0;
        foreach (RecordHead head in _db.Heads("dealer:"))
        {
            if (Stopped(ref stopped))
            {
                break;
            }

            switch (ResealRecord<DealerPayload>(head, "dealer.saved",
                d => d.Tax?.SealedTaxId,
                (d, again) => d with { Tax = d.Tax! with { SealedTaxId = again } }))
            {
                case Resealed.Written:
                    written++;
                    break;
                case Resealed.Unreadable:
                    unreadable++;
                    break;
            }
        }

        return (written, devices, unreadable);
    }

    private (int Written, int Unreadable) ResealCustomers(ref bool stopped)
    {
        int written = 0;
        int unreadable = 0;
        foreach (RecordHead head in _db.Heads("customer:"))
        {
            if (Stopped(ref stopped))
            {
                break;
            }

            switch (ResealRecord<CustomerPayload>(head, "customer.saved",
                c => c.SealedTaxId,
                (c, again) => c with { SealedTaxId = again }))
            {
                case Resealed.Written:
                    written++;
                    break;
                case Resealed.Unreadable:
                    unreadable++;
                    break;
            }
        }

        return (written, unreadable);
    }

    private (int Written, int Unreadable) ResealClockCodes(ref bool stopped)
    {
        int written = 0;
        int unreadable = 0;
        var people = new ClockBook(new SqliteTimeClockStore(_db).People(), Array.Empty<ClockPunch>()).People;
        foreach (ClockPerson person in people)
        {
            if (Stopped(ref stopped))
            {
                break;
            }

            string? kept = person.SealedCode;
            // Already under the current key or not sealed: nothing to write. A null from Reseal
            // means the value is under a key this register does not hold.
            if (kept is null || !CompanyKeyring.IsSealed(kept) || _keys.IsUnderCurrentKey(kept))
            {
                continue;
            }

            string? again = _keys.Reseal(kept);
            if (again is null)
            {
                unreadable++;
                continue;
            }

            Checkpoint?.Invoke("resealing-one");
            Checkpoint?.Invoke("resealing-clock-code");
            string key = Projector.TimeClockPersonKey(person.Id);
            bool done;
            try
            {
                done = _db.Write(ctx =>
                {
                    RecordHead? head = ctx.Heads(key).FirstOrDefault(h => string.Equals(h.Key, key, StringComparison.Ordinal));
                    if (head is null
                        || PayloadJson.Read<ClockPerson>(head.Payload) is not { } now
                        || now.SealedCode != kept)
                    {
                        return false;
                    }

                    ctx.AppendRecord("time-clock-person.saved", PayloadJson.Write(now with { SealedCode = again, Resealed = true }), null, null);
                    return true;
                });
            }
            catch (HeldRecordException)
            {
                done = false;
            }

            if (done)
            {
                written++;
            }
        }

        return (written, unreadable);
    }

    // One record re-sealed, written only when its head is still the one
    // read; a record that moved meanwhile is read again, a few times at most.
    private Resealed ResealRecord<T>(RecordHead first, string kind, Func<T, string?> sealedOf, Func<T, string, T> withSealed)
    {
        RecordHead head = first;
        // A record whose head moved is retried against the new head, at most 10 times, then
        // skipped and picked up on a later re-seal.
        for (int tries = 0; tries < 10; tries++)
        {
            T payload;
            try
            {
                payload = PayloadJson.Read<T>(head.Payload);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                return Resealed.Skipped;
            }

            if (payload is null
                || sealedOf(payload) is not { } kept
                || !CompanyKeyring.IsSealed(kept)
                || _keys.IsUnderCurrentKey(kept))
            {
                return Resealed.Skipped;
            }

            string? again = _keys.Reseal(kept);
            if (again is null)
            {
                return Resealed.Unreadable;
            }

            Checkpoint?.Invoke("resealing-one");
            string written = PayloadJson.Write(withSealed(payload, again));
            RecordHead read = head;
            RecordHead? moved;
            try
            {
                moved = _db.Write<RecordHead?>(ctx =>
                {
                    RecordHead? now = ctx.Heads(read.Key).FirstOrDefault(h => string.Equals(h.Key, read.Key, StringComparison.Ordinal));
                    if (now is null || now.EntryId != read.EntryId)
                    {
                        // Returns the newer head to retry with; a vanished head returns the old
                        // one, which ends the loop as skipped.
                        return now ?? read;
                    }

                    ctx.AppendRecord(kind, written, null, null);
                    return null;
                });
            }
            catch (HeldRecordException)
            {
                return Resealed.Skipped;
            }

            if (moved is null)
            {
                Checkpoint?.Invoke("resealed-one");
                return Resealed.Written;
            }

            if (moved.EntryId == read.EntryId)
            {
                return Resealed.Skipped;
            }

            head = moved;
        }

        return Resealed.Skipped;
    }

    private int ResealStore()
    {
        StoreSettings store = _settings.Store;
        StoreSettings resealed = StoreSecrets.Reseal(store,
            v => CompanyKeyring.IsSealed(v) && !_keys.IsUnderCurrentKey(v),
            _keys.Reseal, out int count);
        if (count > 0)
        {
            _settings.SaveStore(store, resealed, null);
        }

        return count;
    }

    private bool ResealW9Key()
    {
        string? resealed = VendorW9Keys.Resealed(_db.LocalSetting("vendor-w9-key"), _keys.Reseal);
        if (resealed is null)
        {
            return false;
        }

        _db.SaveLocalSetting("vendor-w9-key", resealed);
        return true;
    }

    private int ResealDevices()
    {
        int count = 0;
        DeviceConfiguration devices = _settings.Devices;
        DeviceConfiguration resealed = devices with
        {
            ReceiptPrinter = ResealOptions(devices.ReceiptPrinter, ref count),
            CashDrawer = ResealOptions(devices.CashDrawer, ref count),
            ReportPrinter = ResealOptions(devices.ReportPrinter, ref count),
            PaymentTerminal = ResealOptions(devices.PaymentTerminal, ref count),
            CheckPrinter = devices.CheckPrinter is { } check ? ResealOptions(check, ref count) : null,
        };
        if (count > 0)
        {
            _settings.Devices = resealed;
        }

        return count;
    }

    private T ResealOptions<T>(T device, ref int count) where T : DeviceSettings
    {
        var options = device.Options;
        foreach (var (name, value) in device.Options.Values)
        {
            if (CompanyKeyring.IsSealed(value) && !_keys.IsUnderCurrentKey(value))
            {
                string? again = _keys.Reseal(value);
                if (again is not null)
                {
                    options = options.With(name, again);
                    count++;
                }
            }
        }

        // Options are replaced only when a value was re-sealed, so an unchanged device keeps its
        // own settings object.
        if (!ReferenceEquals(options, device.Options))
        {
            return (T)(((DeviceSettings)device) with { Options = options });
        }

        return device;
    }
}
