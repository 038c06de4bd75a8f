using System.Collections.Concurrent;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sync;
using JalmeTia.Devices;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The card charges whose answer never came.
/// A card terminal can take a charge and fail to answer in time, while the charge later went through.
/// The till then does not know whether the customer was charged: it keeps the attempt here, blocks the
/// new charge attempt (the next question would be a second charge) and still lets the sale be booked on
/// another tender. Alt-V overrides after the card terminal shows it did not go through.
/// </summary>
public sealed class UnresolvedCardAttempts
{
    /// <summary>The key that overrides an open attempt.</summary>
    public const string OverrideKey = "Alt+V";

    /// <summary>What the tracker says while an attempt is open.</summary>
    public const string StillUnresolved =
        "The last card attempt is still unresolved - check the card terminal's last transaction. If it went through, void it on the terminal first; once it shows nothing went through, Alt-V overrides this with the admin PIN.";

    /// <summary>How an open attempt is settled.</summary>
    public const string HowToSettle =
        "check the card terminal's last transaction. If it went through, void it on the terminal first; once it shows nothing went through, Alt-V overrides this with the admin PIN.";

    /// <summary>The help text of the override.</summary>
    public const string OverrideHelp =
        "After a card attempt the terminal could not answer: once the card terminal's last transaction shows it did not go through, lets a new attempt be sent (the admin PIN; written to the activity log).";

    private readonly Action<string?>? _save;

    /// <summary>The local store key (StationStore).</summary>
    public const string StoreKey = "unresolved-card-attempts";

    private const string SalePrefix = "sale ";
    private const string TakenPart = " taken ";

    private readonly Dictionary<object, Unresolved> _open = new();
    private readonly Lock _gate = new();

    /// <summary>Nothing kept across restarts (tests, and offline use).</summary>
    public UnresolvedCardAttempts()
    {
    }

    /// <summary>
    /// The shell passes the local store: charges no terminal answered are not lost because the
    /// till was closed, restarted or the PC went away — exactly the situations this must guard.
    /// </summary>
    public UnresolvedCardAttempts(Func<string?> load, Action<string?> save)
    {
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(save);
        _save = save;
        // A stored entry this build cannot read is dropped: blocking a sale forever on an unreadable file would be worse.
        try
        {
            if (load() is { Length: > 0 } text)
            {
                // Entries with an empty key or a null entry are skipped below, so a hand-edited or
                // truncated list does not put a null into _open.
                var saved = System.Text.Json.JsonSerializer.Deserialize<List<Kept>>(text);
                if (saved is not null)
                    foreach (var k in saved.Where(static k => k is not null && k.Key is { Length: > 0 } && k.Entry is not null))
                        _open[k.Key] = k.Entry!;
            }
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            // A partly read list is cleared as a whole, so a bad file never leaves half its
            // entries open.
            _open.Clear();
        }
    }

    /// <summary>One kept entry (the store is a JSON list of these).</summary>
    private sealed record Kept(string Key, Unresolved Entry);

    /// <summary>Records the open entries (called with the gate held; a store the shell cannot write is passed over).</summary>
    private void Save()
    {
        if (_save is null)
            return;
        // Only string keys reach the store, because Kept holds a string key. Entries under any
        // other key object live for this sitting only and are lost on restart.
        var kept = _open.Where(static kv => kv.Key is string)
            .Select(static kv => new Kept((string)kv.Key, kv.Value)).ToList();
        try
        {
            // An empty set writes null rather than "[]", and the loading constructor skips null or
            // empty text the same way.
            _save(kept.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(kept));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // One unwritable store must not cancel the caller - the entry stays in memory for this sitting.
        }
    }

    /// <summary>
    /// Records a charge whose answer never came, with the charge that was sent (card type and fee),
    /// so a recovered charge is booked with the fee it was charged with.
    /// </summary>
    public void Remember(
        object key,
        PaymentOutcome.Unknown unknown,
        decimal amount,
        string reference,
        CardFeeCharge? sent = null,
        DateTimeOffset? at = null,
        bool forVoid = false,
        bool terminalVoid = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(unknown);
        using var _ = _gate.EnterScope();
        _open[key] = new Unresolved(unknown.Attempt, amount, reference)
        {
            Sent = sent,
            At = at,
            ForVoid = forVoid,
            TerminalVoid = terminalVoid,
        };
        Save();
    }

    /// <summary>
    /// The key of a card-refund back attempt (per card of the back: two cards can be charged on one sale,
    /// and one of them may be recorded while the other is still unresolved).
    /// </summary>
    public static string CardBackKey(InvoiceNumber sale, string card) => $"back {sale} {card}";

    /// <summary>
    /// The key prefix of a sale's kept card charges: "sale {id}"; each charge taken on it adds
    /// " taken {id}" behind it.
    /// </summary>
    public static string SaleKey(Invoice sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // Example: "sale " + 32 hex digits is 37 characters, so SaleOf can read the id at a fixed
        // offset and length. Changing the format here breaks SaleOf and SaleEnded.
        return SalePrefix + sale.Id.ToString("N"); // no dashes, so the sequence is fixed length below
    }

    private static Guid? SaleOf(object key)
    {
        // Only "sale " followed by exactly 32 hex characters in "N" form parses. Back keys ("back
        // ...") and non-string keys give null, so LeftOver never lists them.
        if (key is not string s || s.Length < SalePrefix.Length + 32
            || !s.StartsWith(SalePrefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(s.AsSpan(SalePrefix.Length, 32), "N", out var id))
            return null;
        return id;
    }

    /// <summary>
    /// Keeps a card charge that was taken but is not on a recorded sale. Returns the key the entry
    /// was put under. The <paramref name="instead"/> entry is dropped under the same lock.
    /// </summary>
    public string RememberTaken(Invoice sale, CardPayment taken, string? reference, DateTimeOffset at, object? instead = null)
    {
        ArgumentNullException.ThrowIfNull(taken);
        // A fresh Guid per charge keeps two charges taken on one sale under separate keys.
        // SaleEnded finds them all by the shared "sale {id} taken " prefix.
        var key = SaleKey(sale) + TakenPart + Guid.NewGuid().ToString("N");
        using var _ = _gate.EnterScope();
        // Dropping the replaced entry and adding the new one under one lock means no other thread
        // sees both or neither.
        if (instead is not null)
            _open.Remove(instead);
        // Attempt is null, so BeforeNewAttemptAsync cannot ask the terminal again and reports it
        // as still unknown. Only the override clears it.
        _open[key] = new Unresolved(null, taken.Amount, reference) { At = at, Taken = Recovery.Of(taken, CardAttemptOutcome.WentThrough) };
        Save();
        return key;
    }

    /// <summary>The charge was booked on a sale (any outcome): the entry is no longer open.</summary>
    public void Booked(object key)
    {
        ArgumentNullException.ThrowIfNull(key);
        Forget(key);
    }

    /// <summary>Drops every recorded charge taken for a sale — asked after the sale is cancelled.</summary>
    public void SaleEnded(Invoice sale)
    {
        var prefix = SaleKey(sale) + TakenPart;
        using var _ = _gate.EnterScope();
        // The list is built before removing, because removing from a Dictionary while enumerating
        // its Keys throws.
        var drop = _open.Keys.Where(static k => k is string).Cast<string>()
            .Where(s => s.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        foreach (var k in drop)
            _open.Remove(k);
        // The store is rewritten only when something was actually removed.
        if (drop.Count > 0)
            Save();
    }

    /// <summary>
    /// Kept card charges of sales other than the current one that no parked sale claims, oldest first.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, Unresolved>> LeftOver(Guid current, Func<IEnumerable<Guid>> parked)
    {
        ArgumentNullException.ThrowIfNull(parked);
        List<KeyValuePair<string, Unresolved>> snapshot;
        // Only the copy is taken under the lock. The parked() callback runs outside it, so a slow
        // or re-entrant callback cannot hold the gate.
        using (var _ = _gate.EnterScope())
            snapshot = _open.Where(kv => SaleOf(kv.Key) is { } sale && sale != current).Select(kv => KeyValuePair.Create((string)kv.Key, kv.Value)).ToList();
        if (snapshot.Count == 0)
            return snapshot;
        // A list of parked sales that cannot be read counts as empty.
        HashSet<Guid> kept;
        try
        {
            var instead = new HashSet<Guid>();
            // The set is built locally and assigned only on success, so a callback that throws
            // midway leaves kept empty rather than half filled.
            foreach (var id in parked())
                instead.Add(id);
            kept = instead;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            kept = new HashSet<Guid>();
        }
        // The ! is sound because the snapshot holds only keys SaleOf parsed. Entries with no time
        // sort first, as DateTimeOffset.MinValue.
        return [.. snapshot.Where(kv => !kept.Contains(SaleOf(kv.Key)!.Value))
            .OrderBy(kv => kv.Value.At ?? DateTimeOffset.MinValue)];
    }

    /// <summary>A copy of the open entries, for the operator's list and the cash-up sign-off.</summary>
    public IReadOnlyList<Unresolved> Open()
    {
        using var _ = _gate.EnterScope();
        return [.. _open.Values];
    }

    /// <summary>The open entry for a key, if any.</summary>
    public Unresolved? For(object key)
    {
        ArgumentNullException.ThrowIfNull(key);
        using var _ = _gate.EnterScope();
        return _open.GetValueOrDefault(key);
    }

    /// <summary>
    /// The card was found given back. An entry that is in the shared log keeps the find (the first one)
    /// until the log is settled (<see cref="Recorded"/>); any other entry is dropped.
    /// </summary>
    public void MarkBack(RegisterServices services, object key, CardPayment back, CardAttemptOutcome how)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(back);
        using (_gate.EnterScope())
        {
            // Only entries with a Shared attempt wait for Recorded. The first find wins, and a
            // later MarkBack for the same key changes nothing.
            if (_open.TryGetValue(key, out var entry) && entry.Shared is not null)
            {
                if (entry.Back is null)
                {
                    _open[key] = entry with { Back = Recovery.Of(back, how) };
                    Save();
                }
                return;
            }
        }
        // Forget takes the gate itself; Lock is re-entrant, but calling it after the block keeps
        // the Save inside Forget out of the outer scope.
        Forget(key);
    }

    private Unresolved? Forget(object key)
    {
        using (_gate.EnterScope())
            if (_open.Remove(key, out var entry))
            {
                Save();
                return entry;
            }
        return null;
    }

    /// <summary>Settles an entry: writes the outcome to its logged attempt, then drops it; returns the write error, keeping the entry, when that fails.</summary>
    private string? Settle(RegisterServices services, object key, CardAttemptOutcome how)
    {
        // The shared log is written before the entry is dropped. If that write fails, the entry
        // stays and keeps blocking, so the other tills never see it as open while this till has
        // forgotten it.
        if (For(key) is { Shared: { } shared } && Share(services, Settling(services, shared, how)) is { } shareError)
            return shareError;
        Forget(key);
        return null;
    }

    /// <summary>The logged attempt with this register's settlement on it.</summary>
    private static CardAttempt Settling(RegisterServices services, CardAttempt shared, CardAttemptOutcome how) => shared with
    {
        Settled = new CardAttemptSettlement(how, services.Settings.Station.RegisterNumber, services.Settings.Station.StationName, services.Clock.Now),
    };

    /// <summary>
    /// The given-back cards of a sale were recorded: each entry found given back is settled in the shared log
    /// and dropped; an entry not in the log is dropped at once, one whose settlement cannot be written stays.
    /// </summary>
    public void Recorded(RegisterServices services, InvoiceNumber sale, IEnumerable<string> cards)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(cards);
        foreach (var card in cards)
        {
            var key = CardBackKey(sale, card);
            // Only entries that are both found given back and tied to a logged attempt are settled
            // here. Others are left for their own path.
            if (For(key) is not { Back: { } back, Shared: { } shared } entry)
                continue;
            // A NotInLog entry was never written to the shared log, so it is dropped without
            // writing a settlement there.
            if (entry.NotInLog || Share(services, Settling(services, shared, back.How)) is null)
                Forget(key);
        }
    }

    /// <summary>
    /// Compares this register's entries for a sale with the shop's shared log: entries already booked on a
    /// completed sale are settled and dropped, entries the log lost are written back, and this register's
    /// open attempts in the log that it does not keep are taken back in as unresolved.
    /// </summary>
    public void Reconcile(RegisterServices services, InvoiceNumber sale, Func<IEnumerable<CompletedSale>> returnsOf)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(returnsOf);
        var here = services.Settings.Station.RegisterNumber;
        IReadOnlyList<CardAttempt> all;
        try
        {
            all = services.CardAttempts.All();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // When the shared log cannot be read, nothing is changed, and local entries stay open
            // as they were.
            return;
        }
        var open = CardAttempts.Open(all);
        List<KeyValuePair<object, Unresolved>> kept;
        using (_gate.EnterScope())
            kept = _open.Where(kv => kv.Value.Shared is { } a && a.Sale == sale).ToList();
        var mine = open.Where(a => a.Sale == sale && a.Register == here
            && !kept.Any(kv => kv.Value.Shared!.Id == a.Id)).ToList();
        if (kept.Count == 0 && mine.Count == 0)
            return;
        // The completed sales are read only when there is something to compare, and only once for
        // all the entries.
        var completed = returnsOf().ToList();
        foreach (var (key, entry) in kept)
        {
            var shared = entry.Shared!;
            if (CardAttempts.AlreadyRecorded(shared, completed))
            {
                // Already booked on a completed sale: settle it in the log if it is still open there, and drop the entry.
                if (open.Any(a => a.Id == shared.Id))
                    Share(services, Settling(services, shared, entry.Back?.How ?? CardAttemptOutcome.WentThrough));
                Forget(key);
            }
            else if (all.All(a => a.Id != shared.Id))
            {
                // The shared log does not carry it at all: an entry kept out of the log is marked as in it.
                if (entry.NotInLog)
                    using (_gate.EnterScope())
                        if (_open.TryGetValue(key, out var current) && current.Shared?.Id == shared.Id)
                        {
                            _open[key] = current with { NotInLog = false };
                            Save();
                        }
                Share(services, shared); // write it back
            }
            // else: still unanswered - the open entry already blocks the close, nothing more to do.
        }
        if (mine.Count == 0)
            return;
        // With such a conflict open, a missing attempt under this register's number may belong to a second
        // computer set up with the same number: each one is logged, none is taken back in.
        var heldElsewhere = services.Conflicts is { } desk && desk.Open().Any(c => c.Kind == ConflictKind.RegisterNumber);
        var surfaced = new List<CardAttempt>();
        foreach (var attempt in mine)
        {
            if (CardAttempts.AlreadyRecorded(attempt, completed))
            {
                Share(services, Settling(services, attempt, CardAttemptOutcome.WentThrough));
                continue; // already booked on a completed sale - nothing is lost
            }
            if (heldElsewhere)
            {
                services.Log.Write("Card terminal",
                    $"card attempt {attempt.Said} open in the shop's log under this register's number, not taken back in: two computers are let in as this number (Settings > Registers, Alt-C)",
                    succeeded: false);
                continue;
            }
            // Under the key a given-back attempt would have had; an entry already there is not replaced.
            using (_gate.EnterScope())
            {
                var key = CardBackKey(sale, attempt.Card);
                // An entry already under this back key, for example a newer give-back, is not
                // overwritten by the log's copy.
                if (_open.ContainsKey(key))
                    continue;
                _open[key] = new Unresolved(null, attempt.Amount, "kept in the shop's log")
                {
                    At = attempt.At,
                    ForVoid = attempt.ForVoid,
                    Shared = attempt,
                };
                Save();
            }
            surfaced.Add(attempt);
        }
        // Log lines are written after the loop, outside the gate.
        foreach (var attempt in surfaced)
            services.Log.Write("Card terminal",
                $"card attempt {attempt.Said} found open in the shop's log and not kept on this register: taken back in - check the card terminal",
                succeeded: false);
    }

    /// <summary>
    /// Writes a card attempt to the shop's shared card log. Returns null, or the error message when it
    /// could not be written (that is logged too).
    /// </summary>
    private static string? Share(RegisterServices services, CardAttempt record)
    {
        try
        {
            services.CardAttempts.Record(record);
            return null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            services.Log.Write("Card terminal",
                $"card attempt {record.Said} {(record.Settled is null ? "with no answer" : "settled")} not written for the other register: {error.Message}", succeeded: false);
            return error.Message;
        }
    }

    /// <summary>
    /// Records a card refund that a terminal was asked for but never answered, and writes it to the
    /// shared log: until it is settled it blocks new tender attempts and the close.
    /// </summary>
    public void RememberCardBack(RegisterServices services, InvoiceNumber sale, CardRefundable card, PaymentOutcome.Unknown unknown, decimal amount, string? reference, CardFeeCharge sent, DateTimeOffset at, bool forVoid = false, bool terminalVoid = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(unknown);
        // CreateVersion7 ids are time-ordered. The same id is kept locally and in the shared log,
        // so Reconcile can match them by Id.
        var logged = new CardAttempt(Guid.CreateVersion7(), sale, card.Key, card.Label, amount, forVoid,
            services.Settings.Station.RegisterNumber, services.Settings.Station.StationName, at);
        using (_gate.EnterScope())
        {
            _open[CardBackKey(sale, card.Key)] = new Unresolved(unknown.Attempt, amount, reference)
            {
                Sent = sent,
                At = at,
                ForVoid = forVoid,
                TerminalVoid = terminalVoid,
                Shared = logged,
            };
            Save();
        }
        // This is written after the local save and outside the lock. If the write fails, the entry
        // is still kept here, and Reconcile later writes it back when the log lacks it.
        Share(services, logged);
    }

    /// <summary>
    /// A card give-back that happened but is not recorded yet: the entry keeps the payment found and is
    /// marked as not in the shared log (NotInLog); it is not written there.
    /// </summary>
    public void RememberBack(RegisterServices services, InvoiceNumber sale, CardRefundable card, CardPayment back, string? reference, DateTimeOffset at, bool forVoid = false, bool terminalVoid = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(back);
        // A logged attempt is built but not shared. Reconcile writes it back if the log lacks it,
        // and then clears NotInLog.
        var logged = new CardAttempt(Guid.CreateVersion7(), sale, card.Key, card.Label, back.Amount, forVoid,
            services.Settings.Station.RegisterNumber, services.Settings.Station.StationName, at);
        using (_gate.EnterScope())
        {
            _open[CardBackKey(sale, card.Key)] = new Unresolved(null, back.Amount, reference)
            {
                At = at,
                ForVoid = forVoid,
                TerminalVoid = terminalVoid,
                Shared = logged,
                Back = Recovery.Of(back, CardAttemptOutcome.WentThrough),
                NotInLog = true,
            };
            Save();
        }
    }

    /// <summary>
    /// This purchase's unresolved card attempts that sit on another register.
    /// </summary>
    public static IReadOnlyList<CardAttempt> HeldElsewhere(RegisterServices services, InvoiceNumber sale)
    {
        ArgumentNullException.ThrowIfNull(services);
        return CardAttempts.HeldElsewhere(services.CardAttempts.All(), sale, services.Settings.Station.RegisterNumber);
    }

    /// <summary>
    /// The refusal for one of this purchase's unresolved attempts that sits on another register, or null.
    /// </summary>
    public static string? ElsewhereRefusal(RegisterServices services, InvoiceNumber sale)
        => CardAttempts.Refusal(HeldElsewhere(services, sale));

    /// <summary>
    /// Settles another register's unresolved attempt after authorization, with an activity log entry, by
    /// writing its settlement to the shared log. Returns the refusal, or null when it was settled.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> OverrideElsewhereAsync(RegisterServices services, InvoiceNumber sale)
    {
        ArgumentNullException.ThrowIfNull(services);
        var elsewhere = HeldElsewhere(services, sale);
        // When several are open, only the first one is overridden per call.
        if (elsewhere is not { Count: >= 1 })
            return "No card attempt is unresolved on another register for this sale.";
        var open = elsewhere[0];
        var on = $"Register {open.Register.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        AuthorizationResult permission = await services.Authorization.RequireAsync(Permission.Void,
            $"Override {on}'s unresolved card attempt {open.Said}: {on}'s card terminal shows it did not go through");
        if (!permission.Granted)
            return permission.Refusal ?? "Not allowed.";
        // The log line is written before the shared write, so it is there even when that write
        // fails and nothing changes.
        services.Log.Write("Card terminal",
            $"{on}'s unresolved card attempt {open.Said} overridden here by {permission.Operator!.Name}{(permission.AdminPinEntered ? " (admin PIN)" : string.Empty)}: " +
            $"checked on {on}'s card terminal, it did not go through", succeeded: false);
        if (Share(services, open with
        {
            Settled = new CardAttemptSettlement(CardAttemptOutcome.Overridden,
                services.Settings.Station.RegisterNumber,
                services.Settings.Station.StationName,
                services.Clock.Now),
        }) is { } error)
            return $"Not written for the other register ({error}) - nothing was changed. Try again.";
        return null;
    }

    /// <summary>
    /// Whether a new charge may be sent. An open attempt is asked again: if it went through after all it is
    /// recovered and no new charge is sent; if the terminal still cannot say, or refuses, the new charge stays
    /// blocked; otherwise it did not go through and is settled.
    /// </summary>
    public async Task<Gate> BeforeNewAttemptAsync(RegisterServices services, object key, bool keepUntilBooked = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        Unresolved open = For(key);

        if (open is null)
        {
            return new Gate.Clear(null);
        }

        // A found give-back is returned as already booked, without asking the terminal, so no
        // second charge or refund is sent.
        if (open.Back is not null)
        {
            return new Gate.Recovered(open.Back.Payment(), $"The card was found given back already ({open.Said}): it is recorded now - nothing new was sent.")
            {
                Sent = open.Sent,
                Booked = true,
            };
        }

        PaymentOutcome result = open.Attempt is { } pending

            ? await PaymentTerminals.RecheckAsync(services.Devices.PaymentTerminal, pending)

            : new PaymentOutcome.Unknown("this card terminal cannot be asked again about it");

        PaymentOutcome.Approved? answered = (result as PaymentOutcome.Approved);
        CardType? reported = answered?.ReportedType;
        CardFeeCharge? charge = open.Sent;

        // A note is added only when both types are known and they differ. The booking still uses
        // the cashier's Sent charge.
        string note = reported is { } terminalType && charge is not null && charge.Type != CardType.Unknown && terminalType != charge.Type
            ? $" - the terminal says {terminalType.ToString().ToLowerInvariant()}, the cashier said {charge.Type.ToString().ToLowerInvariant()} (booked as the cashier said)"
            : string.Empty;

        services.Log.Write("Card terminal",
            $"asked again about {open.Said}: {result.Message}{note}", succeeded: result is PaymentOutcome.Approved);

        switch (result)
        {
            // Entries in the shared log, or ones the caller asks to keep, are not dropped on
            // approval. They wait for Booked or Recorded so the close stays blocked until the
            // charge is booked.
            case PaymentOutcome.Approved approved when open.Shared is not null || keepUntilBooked:
                // The entry stays until the charge is booked; it is marked as known charged.
                if (keepUntilBooked && !open.KnownCharged)
                    using (_gate.EnterScope())
                        if (_open.TryGetValue(key, out var current))
                        {
                            _open[key] = current with { KnownCharged = true };
                            Save();
                        }
                return new Gate.Recovered(approved.Payment, $"The last card attempt ({open.Said}) went through after all: {approved.Payment.Masked} {Money.Format(approved.Payment.Amount)} " +
                    "is recorded now - no new charge was sent." + (approved.Note is null ? string.Empty : " " + approved.Note)) { Sent = open.Sent };

            case PaymentOutcome.Approved approved:
                {
                    Forget(key);
                    return new Gate.Recovered(approved.Payment, $"The last card attempt ({open.Said}) went through after all: {approved.Payment.Masked} {Money.Format(approved.Payment.Amount)} " +
                        "is recorded now - no new charge was sent." + (approved.Note is null ? string.Empty : " " + approved.Note))
                    {
                        Sent = open.Sent, // the original card type, so the recovery books the fee it was charged with
                    };
                }

            // A still-unknown answer leaves the entry as it is, and the terminal is asked again
            // next time.
            case PaymentOutcome.Unknown:
                return new Gate.Blocked(StillUnresolved);

            case PaymentOutcome.Refused refused:
                return new Gate.Blocked(refused.Message + " The last card attempt is still unresolved - check the card terminal's last transaction. " +
                    "If it went through, void it on the terminal first; once it shows nothing went through, Alt-V overrides this with the admin PIN.");

            // Any outcome other than approved, unknown or refused counts as did not go through.
            default:
                {
                    // It did not go through: settled in the shared log first, so the entry stays when that cannot be written.
                    if (Settle(services, key, CardAttemptOutcome.DidNotGoThrough) is { } sharedError)
                        return new Gate.Blocked($"The last card attempt ({open.Said}) did not go through, but that could not be written for the other " +
                            $"register ({sharedError}). Nothing was sent - try again.");
                    return new Gate.Clear($"The last card attempt ({open.Said}) did not go through ({result.Message}).");
                }
        }
    }

    /// <summary>Clears the open attempt after the operator's authorization, with an activity log entry.</summary>
    public async Task<string?> OverrideAsync(RegisterServices services, object key)
    {
        ArgumentNullException.ThrowIfNull(services);
        Unresolved open = For(key);
        AuthorizationResult permission;

        if (open is null)
        {
            return "No card attempt is unresolved here.";
        }
        // A give-back waiting to be recorded cannot be overridden, because clearing it would lose
        // the payment found.
        if (open.Back is not null)
        {
            return "That card was found given back already: it is not overridden - finish recording it (F9).";
        }

        // KnownCharged entries were charged, so they get the void wording even without a Taken
        // recovery.
        bool taken = open.Taken is not null || open.KnownCharged;
        string reason = taken
            ? $"Clear the card charged on no sale ({open.Said}): it was voided on the card terminal"
            : $"Override the unresolved card attempt {open.Said}: the card terminal's last transaction shows it did not go through";
        permission = await services.Authorization.RequireAsync(
            Permission.Void,
            reason);

        if (!permission.Granted)
        {
            return permission.Refusal ?? "Not allowed.";
        }

        services.Log.Write("Card terminal",
            taken
                ? $"card charged on no sale ({open.Said}) cleared by {permission.Operator!.Name}{(permission.AdminPinEntered ? " (admin PIN)" : string.Empty)}: " +
                    "checked on the card terminal, voided there"
                : $"unresolved card attempt {open.Said} overridden by {permission.Operator!.Name}{(permission.AdminPinEntered ? " (admin PIN)" : string.Empty)}: " +
                    "checked on the card terminal, it did not go through",
            succeeded: false);

        // Written to the shared log first; the entry is dropped only once that succeeds.
        return Settle(services, key, CardAttemptOutcome.Overridden) is { } sharedError
            ? $"Not written for the other register ({sharedError}) - the attempt is still unresolved here. Try again."
            : null;
    }

    /// <summary>One open card attempt.</summary>
    public sealed record Unresolved(PendingAttempt? Attempt, decimal Amount, string? Reference)
    {
        /// <summary>The charge that was sent (card type and fee), if known.</summary>
        public CardFeeCharge? Sent { get; init; }

        public DateTimeOffset? At { get; init; }

        public bool ForVoid { get; init; }

        public bool TerminalVoid { get; init; }

        /// <summary>The attempt as written to the shop's shared log, if it is there.</summary>
        public CardAttempt? Shared { get; init; }

        /// <summary>The card found given back, not recorded yet.</summary>
        public Recovery? Back { get; init; }

        /// <summary>The card charge taken on no recorded sale.</summary>
        public Recovery? Taken { get; init; }

        /// <summary>The attempt is not in the shared log.</summary>
        public bool NotInLog { get; init; }

        /// <summary>The terminal reported the charge as gone through.</summary>
        public bool KnownCharged { get; init; }

        /// <summary>
        /// True also for entries the terminal reported as charged (KnownCharged); only Back and
        /// Taken count here.
        /// </summary>
        public bool NoAnswerYet => Back is null && Taken is null;

        public string Said => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Reference}, {Money.Format(Amount)}");

        /// <summary>The line at the close.</summary>
        public string ForClose => Taken is null && !KnownCharged
            ? Back is null ? Said : Said + " - given back, not recorded yet"
            : Said + " - charged, on no recorded sale";
    }

    /// <summary>A card payment found for an open attempt, kept with how the attempt ended.</summary>
    public sealed record Recovery(
        CardAttemptOutcome How,
        decimal Amount,
        string? Brand,
        string? Last4,
        string? Reference,
        decimal Fee,
        decimal TerminalFee,
        CardType Type,
        decimal Percent,
        string? FeeName)
    {
        public static Recovery Of(CardPayment back, CardAttemptOutcome how)
        {
            ArgumentNullException.ThrowIfNull(back);
            return new Recovery(how, back.Amount, back.Brand, back.Last4, back.ProcessorReference, back.Fee, back.TerminalFee, back.CardType, back.FeePercent, back.FeeName);
        }

        /// <summary>The card payment again, with its terminal fee and card fee.</summary>
        public CardPayment Payment()
        {
            var payment = new CardPayment(Amount, Brand, Last4, Reference);
            if (TerminalFee > 0m)
                payment = payment.WithTerminalFee(TerminalFee);
            // The card fee is applied only when it adds something beyond the terminal fee or
            // carries a card type or fee name. A plain payment comes back with at most the
            // terminal fee.
            if (Fee <= TerminalFee && Type == CardType.Unknown && FeeName is null)
                return payment;
            return payment.WithFee(Fee, Type, Percent, FeeName);
        }
    }

    /// <summary>What the check before a new charge found.</summary>
    public abstract record Gate
    {
        /// <summary>
        /// The private constructor limits Gate to the three nested records, so a switch over Clear,
        /// Recovered and Blocked covers every case.
        /// </summary>
        private Gate()
        {
        }

        /// <summary>A new charge may be sent.</summary>
        public sealed record Clear(string? Said) : Gate;

        /// <summary>The open attempt turned out to have gone through: it is booked, nothing new is sent.</summary>
        public sealed record Recovered(CardPayment Payment, string Said) : Gate
        {
            public CardFeeCharge? Sent { get; init; }

            public bool Booked { get; init; }
        }

        /// <summary>No new charge may be sent.</summary>
        public sealed record Blocked(string Message) : Gate;
    }
}
