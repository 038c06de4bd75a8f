using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using JalmeTia.Core.Site;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The <see cref="SiteInstruction">instructions</see> GT's site has left, and this register following them.
///
/// They travel inside the licence the day's leases come by, and like the leases they are followed by
/// the main register alone, so two registers never both act on the same order.
///
/// Retiring is within the register's own powers and is done at once. Changing the customer's key is
/// handed to <see cref="KeyRollDesk"/>.
///
/// Retire orders that name a computer this register does not know yet are kept as GT's site signed
/// them, in the shop's own file (<see cref="PosDatabase.LocalSetting"/>, never the change log, which is
/// not where one computer's bookkeeping goes), and tried again on later passes.
/// </summary>
public sealed class SiteInstructionDesk
{
  /// <summary>
  /// One gate per database, shared by every desk over it, so two desks never run passes over the
  /// same database at once; the weak table lets the gate go with the database.
  /// </summary>
  private static readonly ConditionalWeakTable<PosDatabase, Lock> Gates = new();
  private readonly PosDatabase _db;
  private readonly SqliteRegisterListRepository _registers;
  private readonly KeyRollDesk? _rolls;
  private readonly LicenceDesk _licence;
  private readonly Func<bool> _isMain;
  private readonly Func<DateTimeOffset> _now;
  private readonly Action<string>? _record;
  private readonly Action<RegisterEvent>? _report;
  private readonly Lock _gate;
  private readonly Func<string?>? _role;

  // What has already been said about waiting orders, per database, so each note is recorded once for
  // the running program.
  private static readonly ConditionalWeakTable<PosDatabase, HashSet<string>> WaitsSaid = new();

  // Set by Do when an order turned out to be stale and was asked for again: the sequence it was asked
  // for under, for ApplyWaiting.
  private int _staleSequence;

  // How many retire orders are kept while the computer they name is not on this register's list yet.
  // The oldest go first once there are more.
  public const string WaitingRetiresSetting = "site-retires-waiting";
  public const int MaxWaitingRetires = 16;

  public SiteInstructionDesk(SqliteRegisterListRepository registers, KeyRollDesk rolls, LicenceDesk licence,
    Func<bool> isMain, Func<DateTimeOffset> now, Action<string>? record = null, Action<RegisterEvent>? report = null,
    Func<string?>? role = null)
  {
    ArgumentNullException.ThrowIfNull(registers);
    ArgumentNullException.ThrowIfNull(licence);
    ArgumentNullException.ThrowIfNull(isMain);
    ArgumentNullException.ThrowIfNull(now);
    _registers = registers;
    _db = registers.Database;
    // Gates.GetValue hands every desk over this database the same lock.
    _gate = Gates.GetValue(_db, _ => new());
    _rolls = rolls;
    _licence = licence;
    _isMain = isMain;
    _now = now;
    _record = record;
    _report = report;
    _role = role;
  }

  // Says a line once per key for as long as this program runs.
  private void SayOnce(string key, string line)
  {
    var said = WaitsSaid.GetValue(_db, _ => new());
    lock (said) { if (!said.Add(key)) return; }
    _record?.Invoke(line);
  }

  // The order has been dealt with, so what was said about it is forgotten, and a later order under
  // the same sequence is not muted by this one's history. Keyed `seq:...`.
  private void Settled(int sequence)
  {
    var said = WaitsSaid.GetValue(_db, _ => new());
    var prefix = sequence.ToString(CultureInfo.InvariantCulture) + ":";
    // Only notes keyed under this sequence are removed; the "trust" note has no sequence prefix
    // and stays said.
    lock (said) { said.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal)); }
  }

  public IReadOnlyList<string> Apply()
  {
    // A call made while a pass is already running on this thread, or while a key roll is being
    // entered again, returns nothing.
    if (_gate.IsHeldByCurrentThread || _rolls?.EnteredAgain == true) return Array.Empty<string>();
    using var _ = _gate.EnterScope();
    var said = new List<string>();
    var instructions = _licence.Instructions;
    var trusted = _db.SiteTrust?.Invoke();
    if (trusted is null)
    {
      if (instructions.Count > 0)
        SayOnce("trust", $"GT's site's instructions waiting here ({instructions.Count}) are not done yet: this register has no licence keys " +
          "and customer key from GT's site to check them with. They are done once it has.");
      return said;
    }

    // Kept retire orders go first. When one of them was stale and asked for again, only the orders
    // still held that come before it are followed this pass.
    List<int> askedAgain = new();
    // Kept retires run before the licence's orders so an order kept earlier is not overtaken by
    // one after it.
    said.AddRange(ApplyWaiting(trusted, askedAgain));
    if (askedAgain.Count > 0)
    {
      // Orders ApplyWaiting already followed or dropped are no longer in the licence, so they are
      // left out of this pass.
      var stillWaiting = _licence.Instructions.Select(i => i.Text).ToHashSet(StringComparer.Ordinal);
      // Example: kept order 7 was stale, so of licence orders 5, 8 and 9 only 5 runs this pass; 8
      // and 9 wait until 7 comes back.
      instructions = instructions.Where(i =>
        stillWaiting.Contains(i.Text) && (SiteInstruction.Parse(i.Text)?.Sequence ?? 0) < askedAgain.Min()).ToList();
    }
    // Orders are followed in sequence order; one that cannot be parsed counts as sequence 0 and
    // comes first.
    foreach (var signed in instructions.OrderBy(i => SiteInstruction.Parse(i.Text)?.Sequence ?? 0))
    {
      var check = SiteInstruction.Verify(signed, trusted.Keys, trusted.CustomerKey);
      if (!check.Good || check.Instruction is not { } told)
      {
        // One that does not check out is dropped, so it does not hold up every order behind it.
        var told2 = SiteInstruction.Parse(signed.Text)?.Sequence ?? 0;
        _record?.Invoke($"An instruction from GT's site was not done: it does not check out ({LicenceCheck.Explain(check.Problem)}). Dropped.");
        _licence.ForgetInstruction(told2);
        Settled(told2);
        continue;
      }

      if (IsDone(told))
      {
        // Already followed: there is nothing to do a second time, and the record is let go.
        _licence.ForgetInstruction(told.Sequence);
        Settled(told.Sequence);
        continue;
      }

      if (told.Action == "retire-register" && Named(told) is null)
      {
        // A retire naming a computer this register's list does not hold yet is kept in the shop's own
        // file, up to a cap, and looked at again on later passes. Said only when it is newly kept.
        if (KeepWaiting(signed, told.Sequence))
          _record?.Invoke($"{told.Describe()} names a computer on no record of this register's list: " +
            "nothing to take out of use here yet. It is looked at again whenever another register's records arrive, in case that computer was added there.");
        _licence.ForgetInstruction(told.Sequence);
        Settled(told.Sequence);
        continue;
      }

      if (!_isMain())
      {
        // Only the main register follows GT's site's orders; this one waits (said once).
        SayOnce($"{told.Sequence}:main", $"{told.Describe()} waits for the main register, which does GT's site's instructions: {_role?.Invoke() ?? "this register is not the main register now."} Nothing is done here meanwhile; it is done once a register leads, after its next check-in or sync.");
        // Break rather than continue: orders behind this one are never followed ahead of it.
        break;
      }

      var said2 = Do(signed, told);
      // Break again, so a later order never overtakes one not yet done.
      if (said2 is null) break; // not done this pass; tried again later
      said.Add(said2);
      _licence.ForgetInstruction(told.Sequence);
      Settled(told.Sequence);
      // An order also kept in the shop's file is removed from there once it is done, so it is not
      // tried twice.
      if (told.Action == "retire-register") ForgetWaiting(told.Sequence);
    }
    return said;
  }

  /// <summary>
  /// The retire orders being kept for this register's list to catch up: GT's signed text per sequence,
  /// kept in the shop's own file only.
  /// </summary>
  public IReadOnlyList<SignedText> WaitingRetires()
  {
    var saved = _db.LocalSetting(WaitingRetiresSetting);
    if (saved is not { Length: > 0 }) return Array.Empty<SignedText>();
    // A setting that cannot be read as JSON counts as no kept orders; the next save writes over
    // it.
    try { return JsonSerializer.Deserialize<List<SignedText>>(saved) ?? new(); }
    catch (JsonException) { return Array.Empty<SignedText>(); }
  }

  private void SaveWaiting(IReadOnlyList<SignedText> waiting)
    // An empty list removes the setting rather than keeping an empty array in it forever.
    => _db.SaveLocalSetting(WaitingRetiresSetting, waiting.Count == 0 ? null : JsonSerializer.Serialize(waiting));

  private void ForgetWaiting(int sequence)
  {
    var waiting = WaitingRetires();
    if (!waiting.Any(w => SiteInstruction.Parse(w.Text)?.Sequence == sequence)) return;
    SaveWaiting(waiting.Where(w => SiteInstruction.Parse(w.Text)?.Sequence != sequence).ToList());
  }

  // Sets a retire order aside for this register's list to catch up: true only when the order is new
  // to the shop's file. An order already kept under the same sequence has its text replaced in place.
  // The cap keeps the newest entries; the oldest go first.
  private bool KeepWaiting(SignedText signed, int sequence)
  {
    var waiting = WaitingRetires().ToList();
    var at = waiting.FindIndex(w => SiteInstruction.Parse(w.Text)?.Sequence == sequence);
    // Returns false so a resent order already kept is not noted a second time.
    if (at >= 0) { waiting[at] = signed; SaveWaiting(waiting); return false; }
    waiting.Add(signed);
    // Example: with 16 kept and a 17th added, the one added first is dropped.
    SaveWaiting(waiting.TakeLast(MaxWaitingRetires).ToList());
    return true;
  }

  /// <summary>
  /// Follows the kept retire orders whose computer this register now knows of, and keeps the rest.
  /// An order that no longer checks out, is no retire or is already done is dropped.
  /// </summary>
  private List<string> ApplyWaiting(SiteTrust site, List<int> askedAgain)
  {
    var said = new List<string>();
    var waiting = WaitingRetires();
    if (waiting.Count == 0) return said;
    var stillWaiting = new List<SignedText>();
    foreach (var signed in waiting)
    {
      var check = SiteInstruction.Verify(signed, site.Keys, site.CustomerKey);
      if (!check.Good || check.Instruction is not { Action: "retire-register" } told || IsDone(told))
        continue;
      // An order still held among the licence's instructions is left to Apply, so it is never done
      // twice in one pass.
      if (Named(told) is null || !_isMain() || _licence.AwaitingResend(told.Sequence) ||
          _licence.Instructions.Any(i => SiteInstruction.Parse(i.Text)?.Sequence == told.Sequence))
      {
        // No record of the computer yet, not this register's turn, a resend still on its way, or the
        // same order is held among the licence's instructions: kept for a later pass.
        stillWaiting.Add(signed);
      }
      else
      {
        // Cleared first so a stale mark left by an earlier order is not read as this one's.
        _staleSequence = 0;
        if (Do(signed, told) is { } said2) { said.Add(said2); continue; }
        // Not done: when it was stale and asked for again, Apply holds back the orders after it.
        if (_staleSequence == told.Sequence) askedAgain.Add(told.Sequence);
        stillWaiting.Add(signed);
      }
    }
    // Written every pass, so orders that no longer check out, are not retires or are done are
    // dropped from the file here.
    SaveWaiting(stillWaiting);
    return said;
  }

  /// <summary>
  /// Whether an order has already been followed. A retire is done when its computer is already taken
  /// out of use, all its keys are revoked, or the key the order named is revoked; a customer key change
  /// is done once the key roll desk has rolled on its sequence.
  /// </summary>
  private bool IsDone(SiteInstruction told)
  {
    if (told.Action == "retire-register")
    {
      if (Named(told) is not { } r) return false;
      if (r.IsRetired) return true;
      // A computer with no keys also counts as done here, since All is true over none.
      if (r.Keys.All(k => k.Revoked)) return true;
      var named = r.Keys.FirstOrDefault(k => Fingerprint(k) == told.Register);
      return named?.Revoked == true;
    }
    return _rolls?.RolledOnInstruction(told.Sequence) == true;
  }

  /// <summary>The computer an order names, found by fingerprint like the orders themselves.</summary>
  private RegisterRecord? Named(SiteInstruction told)
    => Named(_db.Registers(), told);

  /// <summary>
  /// The computer an order names: the record holding a key whose fingerprint the order names. An order
  /// that names no register has nothing to look up.
  /// </summary>
  public static RegisterRecord? Named(RegisterList list, SiteInstruction told)
  {
    ArgumentNullException.ThrowIfNull(list);
    ArgumentNullException.ThrowIfNull(told);
    if (!told.NamesRegister) return null;
    return list.Records.FirstOrDefault(r => r.Keys.Any(k => Fingerprint(k) == told.Register));
  }

  private static string Fingerprint(RegisterKey key)
    => new RegisterIdentity(1, key.PublicKey).Fingerprint;

  private string? Do(SignedText signed, SiteInstruction told)
  {
    try
    {
      if (told.Action == "retire-register")
      {
        if (Named(told) is not { } target) return null; // nothing here to take out of use
        // A register never retires itself on an order, however it is signed.
        var themselves = target.Station == _db.Station;
        if (themselves)
        {
          // The order names this very register: nothing is done here, said once.
          var selfSaid = $"{told.Describe()} names this very register; nothing is done here. GT's site no longer answers it.";
          SayOnce($"{told.Sequence}:self", selfSaid);
          return selfSaid;
        }
        var retired = _registers.Retire(target.Station, told.Reason, by: "GT's site", when: _now(),
          new SiteChangeSigner(RegisterChangeProof.SiteInstruction(signed)));
        var said = $"{retired.Label} taken out of use on GT's site (instruction {told.Sequence}): {told.Reason}. Its number is never used again. No PIN was asked at the counter.";
        _record?.Invoke(said);
        _report?.Invoke(RegisterEvent.Retired(retired, _db.Station, "GT's site", _now()));
        // A key roll from GT's site that came after this order is told about the retirement.
        if (_rolls?.SiteRolledAfter(told.Sequence) == true)
          _rolls.OweAfterLateSiteRetire(retired.Station, $"{retired.Label} taken out of use on GT's site");
        return said;
      }
      // A customer key change decided by GT's site is handed to the key roll desk.
      if (_rolls is null)
      {
        SayOnce($"{told.Sequence}:no-roll", $"{told.Describe()} waits: this register cannot change the lock on the shop's private data itself.");
        return null;
      }
      return _rolls.RollBySite(signed, told).Said;
    }
    catch (StaleInstructionException ex)
    {
      // The order no longer fits what this register holds: it is asked for again, not recorded as a
      // failure.
      _licence.AskAgain(told.Sequence);
      _staleSequence = told.Sequence;
      _record?.Invoke($"{told.Describe()} was not done yet: {ex.Message}. It is asked for again at the next check-in, signed for what this register holds then.");
      return null;
    }
    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
    {
      // The message is part of the key, so a new reason for failing is said again while the same
      // one is said once.
      SayOnce($"{told.Sequence}:failed:{ex.Message}", $"{told.Describe()} could not be done here: {ex.Message} Tried again at the next check-in or sync.");
      return null;
    }
  }
}
