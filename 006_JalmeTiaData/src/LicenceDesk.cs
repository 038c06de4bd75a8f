using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace JalmeTia.Data;

/// <summary>
/// What this register knows about its licence. It is kept in the register's own database
/// under these rows:
/// <c>licence</c> (the signed document GALBERIX's site gave),
/// <c>licence-seats</c> (the signed statement saying how many registers the shop's account pays for),
/// <c>licence-keys</c> (the signed statement of the register's licence keys),
/// <c>licence-instructions</c> (the signed things GALBERIX's site has asked it to do),
/// <c>licence-check-in</c> (the last check-in's outcome),
/// <c>licence-migration</c> (when this register's migration period began, and whether it
/// has taken a licence) and
/// <c>licence-clock</c> (the effective clock's state).
///
/// <para>The effective clock is this register's judgement of the current time, because the
/// register's own clock cannot be trusted (see <see cref="LicenceClock"/>). The front end and
/// every peer judgement use that clock, never the wall clock alone.</para>
///
/// <para>Every mutation runs inside <see cref="_gate"/>. Reads of the judgement take it too.
/// The event handlers are fired outside it, so a subscriber that reads the state back cannot
/// deadlock.</para>
/// </summary>
public sealed class LicenceDesk
{
    /// <summary>How often <see cref="RunAsync"/> brings the clock forward and judges the
    /// licence again.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(1);

    /// <summary>How many peers are remembered at once. Past the cap, the peer heard from
    /// longest ago is forgotten.</summary>
    public const int PeersRemembered = 64;

    /// <summary>How many undecided candidates may be carried at once. They sit apart from
    /// <see cref="_peers"/>, so a burst of registers that merely announced themselves cannot
    /// evict one that has proved itself.</summary>
    public const int CandidatesRemembered = 16;

    private const string LicenceRow = "licence";
    private const string SeatsRow_ = "licence-seats";
    private const string KeysRow = "licence-keys";
    private const string CheckInRow = "licence-check-in";
    private const string MigrationRow_ = "licence-migration";
    private const string InstructionsRow = "licence-instructions";
    private const string ClockRow = "licence-clock";

    private const string NotTheKeyThatWrote = "its key is not the one that wrote its data (a copy of another computer's data, or a key made again)";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILicenceStore _store;
    private readonly LicenceTerms _terms;
    private readonly Func<string> _fingerprint;
    private readonly Func<DateTimeOffset> _wall;
    private readonly Func<TimeSpan> _monotonic;
    private readonly Action<string> _record;
    private readonly LicenceClock _clock;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (LicenceShown Shown, bool Migrating, long Heard)> _peers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (LicenceShown Shown, bool Migrating, long Heard)> _candidates = new(StringComparer.Ordinal);
    private readonly SortedSet<int> _awaitingResend = new();
    private readonly Dictionary<int, int> _askedAgain = new();
    private long _heard;
    private volatile LicenceKeySet _keys;
    private SignedText? _licence;
    private SignedText? _seats;
    private List<SignedText> _instructions;
    private string? _seatsFrom;
    private MigrationRow? _migration;
    private LicenceCheckInState _checkIn;
    private OwnLicence _own;
    private volatile ViewerCause? _evaluated;
    private volatile ViewerCause? _latched;
    private volatile StampPoint _stamp;
    private bool _screen;
    private DateTimeOffset _savedAt;
    private VersionBehind? _behind;
    private int _instructionsDone;

    /// <param name="wallClock">The current local time; the effective clock is brought up to it.</param>
    public LicenceDesk(ILicenceStore store, LicenceTerms terms, Func<string> fingerprint,
        Func<DateTimeOffset> wallClock, Func<TimeSpan>? monotonic = null, Action<string>? record = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(terms);
        ArgumentNullException.ThrowIfNull(fingerprint);
        ArgumentNullException.ThrowIfNull(wallClock);
        _store = store;
        _terms = terms;
        _fingerprint = fingerprint;
        _wall = wallClock;
        _monotonic = monotonic ?? (static () => TimeSpan.FromMilliseconds(Environment.TickCount64));
        _record = record ?? (static _ => { });

        // The keys come first: every statement and every licence kept below is checked under them.
        string? keyJson = store.ReadLicenceRow(KeysRow);
        LicenceKeyRollOutcome rolled = default;
        _keys = LicenceKeySet.Load(terms.Keys, Signed(keyJson), terms.ReleasePublicKey, out rolled);
        // A missing row is normal. A row that exists but neither rolled nor matched is recorded,
        // and the keys built into the program are used.
        if (keyJson is not null && rolled is not (LicenceKeyRollOutcome.Adopted or LicenceKeyRollOutcome.Unchanged))
        {
            _record($"Licence: the key roll statement kept here was not taken ({rolled}); the licence keys are this program's own: {_keys}.");
        }

        _licence = Signed(store.ReadLicenceRow(LicenceRow));
        var (seats, from) = SeatsRow(store.ReadLicenceRow(SeatsRow_));
        _seats = seats;
        _seatsFrom = from;
        // A row that cannot be read counts as absent.
        _checkIn = Read<LicenceCheckInState>(store.ReadLicenceRow(CheckInRow)) ?? LicenceCheckInState.None;
        _migration = Read<MigrationRow>(store.ReadLicenceRow(MigrationRow_));
        _instructions = Read<List<SignedText>>(store.ReadLicenceRow(InstructionsRow)) ?? [];

        var heard = new List<DateTimeOffset?>();
        // The migration end is the only limit for an eligible register without a licence. A
        // licence that checks replaces it below.
        DateTimeOffset? residentUntil = terms is { Held: true, MigrationEligible: true }
            ? terms.GraceEnds
            : null;
        // A licence that checks is a floor for the clock, and its end replaces the migration end.
        LicenceCheck? covering = Licence.Check(_licence, _keys, terms.CustomerKey ?? string.Empty, fingerprint());
        if (covering is { Good: true })
        {
            heard.Add(covering.Licence!.IssuedAt);
            residentUntil = covering.Licence.ValidUntilAt;
        }

        SeatListCheck? seatsCheck = SeatList.Check(_seats, _keys, terms.CustomerKey ?? string.Empty);
        if (seatsCheck is { Good: true })
        {
            heard.Add(seatsCheck.List!.IssuedAt);
        }

        // Issue times of the kept licence and the seat statement are floors. The clock cannot
        // start before anything this register has already accepted as signed.
        _clock = LicenceClock.Start(
            Read<LicenceClockState>(store.ReadLicenceRow(ClockRow)),
            heard, store.NewestOwnEntryAbove, _wall(), _monotonic(), residentUntil,
            store.NewestOwnEntryBefore);
        // _stamp has to be set before any EntryTime call, and _savedAt set so the first Update
        // does not save at once.
        _stamp = new StampPoint(_clock.Now, _clock.MonotonicAt);
        _savedAt = _clock.Now;

        // A register installed before licensing keeps selling until its first check-in
        // brings a licence, at the latest at the end of its days. Those days are given only
        // when its key wrote its newest own entry.
        if (terms is { Held: true, MigrationEligible: true } && _migration is null)
        {
            // Migration days are granted only if this key wrote the newest own entry. Copied data
            // or a regenerated key gets an Ended reason at once, so MigrationEnds is null.
            bool onlyOwn = store.CurrentKeyWroteNewestOwnEntry();
            var row = new MigrationRow(_clock.Now, Licensed: false,
                Key: fingerprint(), Ended: onlyOwn ? null : NotTheKeyThatWrote);
            // The row is written once and never reset here. A later start sees a non-null
            // _migration and keeps the original FirstRun, so restarting does not lengthen the
            // days.
            Write(MigrationRow_, row);
            _migration = row;
            _record(onlyOwn
                ? $"Licence: this register was activated on GALBERIX's site before licensing; it sells until its first check-in brings a licence, at the latest {Day(MigrationEnds!.Value)}."
                : "Licence: this register was activated on GALBERIX's site before licensing, but its key is not the one that wrote its data (a copy of another computer's data, or a key made again): it has no time to check in without a licence, and must be activated on GALBERIX's site.");
        }

        _own = LicenceRule.Own(_keys, terms.CustomerKey ?? string.Empty, fingerprint(), _licence, _seats, _clock.Now);
        _evaluated = Evaluate(_own, _clock.Now);
        _latched = _evaluated;

        // Saves the clock state that was rebuilt at start-up, so the next start begins from it.
        SaveClock();
    }

    /// <summary>Keeps the licence, the seat statement and the key statement that an
    /// activation reply carried, as they arrived.</summary>
    public static void KeepGrant(ILicenceStore store, LicenceGrant grant)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(grant);
        if (grant.Licence is { } licence) store.WriteLicenceRow(LicenceRow, JsonSerializer.Serialize(licence, Json));
        // A grant's seats carry no provenance, so From is null, the same as what AdoptSeats stores
        // for the site's own answers.
        if (grant.Seats is { } seats) store.WriteLicenceRow(SeatsRow_, JsonSerializer.Serialize(new SeatsRowBody(seats.Text, seats.Signature, From: null), Json));
        if (grant.Keys is { } statement) store.WriteLicenceRow(KeysRow, JsonSerializer.Serialize(statement, Json));
    }

    /// <summary>A desk for a register that holds no licence. Nothing is kept: the
    /// in-memory store forgets what it is given.</summary>
    public static LicenceDesk NotHeld(Func<DateTimeOffset> wallClock)
        => new(new InMemoryLicenceStore(), LicenceTerms.NotHeld, () => string.Empty, wallClock);

    /// <summary>Whether this register's data is a licensed shop's.</summary>
    public bool Held => _terms.Held;

    /// <summary>The answers fixed at start-up.</summary>
    public LicenceTerms Terms => _terms;

    /// <summary>The licence keys this register checks licences and statements under.</summary>
    public LicenceKeySet Keys => _keys;

    /// <summary>The signed statement of how many registers this shop's account pays for
    /// (carried unopened). It is <see langword="null"/> while none is kept.</summary>
    public SignedText? Seats => Volatile.Read(ref _seats);

    /// <summary>This register's own licence document as it was kept (carried unopened).</summary>
    public SignedText? OwnLicenceDocument => Volatile.Read(ref _licence);

    /// <summary>The effective clock, brought up to the wall clock.</summary>
    public DateTimeOffset EffectiveNow
    {
        get { lock (_gate) { return AdvanceLocked(); } }
    }

    /// <summary>The time an entry made now is stamped with. It is the effective time,
    /// progressed by the monotonic time since the clock was last advanced, when that reads
    /// later than <paramref name="wall"/> by more than the tolerance. In that case it is
    /// given in <paramref name="wall"/>'s offset. Otherwise <paramref name="wall"/> passes
    /// through unchanged. This reads <see cref="_stamp"/> without taking the gate.</summary>
    public DateTimeOffset EntryTime(DateTimeOffset wall)
    {
        if (!_terms.Held)
        {
            return wall; // only a licensed shop's time is held to the effective clock
        }

        // A single read of the volatile field, so the floor and the monotonic reading always come
        // from the same advance.
        StampPoint stamp = _stamp;
        TimeSpan monotonic = _monotonic() - stamp.Monotonic;
        // Monotonic time that reads backwards (a reset counter, or a stamp taken after this read
        // began) is treated as zero, so the stamp never falls below the recorded floor.
        DateTimeOffset progressed = stamp.Floor + (monotonic > TimeSpan.Zero ? monotonic : TimeSpan.Zero);
        // The wall time wins unless the progressed effective time is ahead of it by more than the
        // tolerance. Example: floor 10:00, 90 s of monotonic time since, wall 09:58. That
        // progresses to 10:01:30, three and a half minutes ahead, so with a one-minute tolerance
        // the entry is stamped 10:01:30.
        return progressed - wall <= LicenceClock.BehindTolerance ? wall : progressed.ToOffset(wall.Offset);
    }

    /// <summary>Brings the clock up to the wall clock. It records the floor/monotonic pair
    /// so that <see cref="EntryTime"/> can read it without the gate. The caller holds the gate.</summary>
    private DateTimeOffset AdvanceLocked()
    {
        DateTimeOffset now = _clock.Advance(_wall(), _monotonic());
        _stamp = new StampPoint(now, _clock.MonotonicAt);
        return now;
    }

    /// <summary>How far this register's wall clock reads behind <see cref="EffectiveNow"/>,
    /// if it does at all.</summary>
    public TimeSpan? ClockBehind
    {
        get { lock (_gate) { AdvanceLocked(); return _clock.Behind(_wall()); } }
    }

    /// <summary>How this register stands with its own licence, as last worked out.</summary>
    public OwnLicence Own
    {
        get { lock (_gate) return _own; }
    }

    /// <summary>What this register cannot do, or <c>null</c> when it can. Its own licence's
    /// lapse comes first. Failing that, it is the newer program version it was told of.</summary>
    public ViewerCause? Evaluated => _evaluated;

    /// <summary>The cause the screen is held to (see <see cref="AttachScreen"/>).</summary>
    public ViewerCause? Latched => _latched;

    /// <summary><see cref="Latched"/> if it is set, <see cref="Evaluated"/> otherwise.</summary>
    public ViewerCause? ForNewWork => _latched ?? _evaluated;

    /// <summary>The outcome of this register's last check-in. It is
    /// <see cref="LicenceCheckInState.None"/> until there has been one.</summary>
    public LicenceCheckInState CheckIn
    {
        get { lock (_gate) return _checkIn; }
    }

    /// <summary>Whether this register sells only because it is inside its migration days.</summary>
    public bool Migrating
    {
        get { lock (_gate) return OnGrace(_own, _clock.Now); }
    }

    /// <summary>When the migration days end. This applies only to a register installed
    /// before licensing that has neither taken a licence nor had its days ended, and that
    /// still holds the key its migration began with. Otherwise it is <c>null</c>.</summary>
    public DateTimeOffset? MigrationEnds
        => _terms is { Held: true, MigrationEligible: true } && _migration is { Licensed: false, Ended: null } row
            && string.Equals(row.Key, _fingerprint(), StringComparison.Ordinal)
            ? LicenceMigration.EndsFor(row.FirstRun, _terms.GraceEnds)
            : null;

    /// <summary>Whether this register's migration row, not ended, was begun under the
    /// current key.</summary>
    private bool MigratedKeyOnSite
        => _terms is { Held: true, MigrationEligible: true } && _migration is { Ended: null } row && row.Key == _fingerprint();

    /// <summary>How long is left and when it ends. This is given for the licence's end when
    /// its standing says to warn. For a resident register it is given for the migration end
    /// once that falls within <see cref="LicenceRule.WarnWithin"/>. It is <c>null</c>
    /// otherwise, or when the register is already blocked.</summary>
    public (TimeSpan Left, DateTimeOffset At)? Warning
    {
        get
        {
            lock (_gate)
            {
                if (!_terms.Held || _evaluated is not null)
                {
                    return null;
                }

                DateTimeOffset now = _clock.Now;
                // The licence's own warning takes precedence over the migration end.
                if (_own.Warned && _own.Licence is { } licence)
                {
                    return (licence.ValidUntilAt - now, licence.ValidUntilAt);
                }

                if (_own.Standing == LicenceStanding.NoLicence && MigrationEnds is { } days)
                {
                    DateTimeOffset at = days;
                    return at - now <= LicenceRule.WarnWithin ? (at - now, at) : null;
                }

                return null;
            }
        }
    }

    /// <summary>The time left that <see cref="Warning"/> gives, in whole days. It is used
    /// for the change check in <see cref="Update"/>. The caller holds the gate.</summary>
    private int? WarningDaysLocked()
    {
        if (!_terms.Held || _evaluated is not null)
        {
            return null;
        }

        DateTimeOffset now = _clock.Now;
        DateTimeOffset at;
        if (_own.Warned && _own.Licence is { } licence)
        {
            at = licence.ValidUntilAt;
        }
        else if (_own.Standing == LicenceStanding.NoLicence && MigrationEnds is { } days && days - now <= LicenceRule.WarnWithin)
        {
            at = days;
        }
        else
        {
            return null;
        }

        // Floor of whole days. Example: 2.9 days left gives 2, and 0.5 days gives 0, so the count
        // ticks down once a day rather than on every refresh.
        return (int)Math.Floor((at - now).TotalDays);
    }

    /// <summary>What this register holds, in the form a peer would be shown it (carried
    /// unopened). It also says whether the register is resident inside its days.</summary>
    public (LicenceShown Shown, bool Warn) Shown
    {
        get
        {
            lock (_gate)
            {
                // The licence and seats are shown as kept, without being re-checked. The receiving
                // peer judges them under its own keys.
                return (new LicenceShown(_licence, _seats, _keys.Statement),
                    InGrace(_clock.Now) && _own.Standing == LicenceStanding.NoLicence);
            }
        }
    }

    /// <summary>The licence behind <see cref="Own"/>.</summary>
    public Licence? Licence => Own.Licence;

    /// <summary>Raised (outside the desk's lock) when any of these change: the evaluated
    /// cause, the latch, the own standing, the warning, or its day count.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised (outside the desk's lock) when the kept licence, seat statement or
    /// keys change.</summary>
    public event EventHandler? ShownChanged;

    /// <summary>Raised when this register should check in at once. This happens when a peer
    /// showed a statement that took its licence or seat away, or when an instruction is
    /// asked about again for the first time.</summary>
    public event EventHandler? CheckInNeeded;

    /// <summary>Once a screen is attached, <see cref="Update"/> no longer latches a cause
    /// that newly appears. Such a cause is latched through <see cref="LatchIfIdle"/> or
    /// <see cref="LatchNow"/>.</summary>
    public void AttachScreen()
    {
        lock (_gate)
        {
            _screen = true;
        }
    }

    /// <summary>Brings the clock up to the wall clock and judges the licence again. A
    /// licence can lapse on its own as the clock passes its end.</summary>
    public void Refresh() => Update(() => { });

    /// <summary>Records that a newer program version is available. It becomes the cause
    /// only when the own licence gives none. It is <c>null</c> when the build is current.</summary>
    public void SetVersionBehind(VersionBehind? behind) => Update(() => _behind = behind);

    /// <summary>The newer version last recorded, or <c>null</c> when there is none.</summary>
    public VersionBehind? VersionBehind => _behind;

    /// <summary>Latches the current cause when the register is <paramref name="idle"/>.</summary>
    public void LatchIfIdle(bool idle)
    {
        if (!idle)
        {
            return;
        }

        Update(() => _latched = _evaluated);
    }

    /// <summary>Latches the current cause regardless of idleness, and returns the latched
    /// cause.</summary>
    public ViewerCause? LatchNow()
    {
        Update(() => _latched = _evaluated);
        return Latched;
    }

    /// <summary>
    /// The one place where the judgement changes. Inside the gate it does the following:
    /// brings the clock forward, applies <paramref name="change"/>, judges the own licence
    /// and the cause again, and latches the cause (unless a screen is attached and a cause
    /// newly appears). It also saves the clock once <see cref="LicenceClock.SaveEvery"/>
    /// has passed since the last save. Outside the gate it raises <see cref="Changed"/> and
    /// <see cref="ShownChanged"/> as their facts changed.
    /// </summary>
    private void Update(Action change)
    {
        bool changed;
        bool shownChanged;
        lock (_gate)
        {
            // These are snapshots taken before the clock moves, so the change test compares like
            // with like, including the whole-day count of the warning.
            var before = (Evaluated: _evaluated, Latched: _latched, Standing: _own.Standing, _own.Warned, Days: WarningDaysLocked());
            var savedState = (_licence, _seats, Sequence: _keys.Sequence);
            AdvanceLocked();
            change();
            DateTimeOffset now = _clock.Now;
            _own = LicenceRule.Own(_keys, _terms.CustomerKey ?? string.Empty, _fingerprint(), _licence, _seats, now);
            _evaluated = Evaluate(_own, now) ?? (_behind is { } behind ? ViewerCause.Of(behind) : null);
            // A cause that has cleared always comes through, and so does one that is already
            // latched. The only case left alone is a cause that newly appears while a screen is
            // attached: that one waits for LatchIfIdle or LatchNow, so a sale in progress is not
            // cut off.
            if (_evaluated is null || _latched is not null || !_screen)
            {
                _latched = _evaluated;
            }

            // Tuples compare element by element. A warning that only moves from 3 days to 2
            // therefore still raises Changed.
            changed = (before.Evaluated, before.Latched, before.Standing, before.Warned, before.Days)
                != (_evaluated, _latched, _own.Standing, _own.Warned, WarningDaysLocked());
            shownChanged = savedState != (_licence, _seats, _keys.Sequence);
            // Writes of the clock row are throttled to one per SaveEvery. Explicit saves reset
            // _savedAt.
            if (now - _savedAt >= LicenceClock.SaveEvery)
            {
                SaveClockLocked();
            }
        }

        // Both events fire after the lock is released, so a handler that reads properties taking
        // the gate cannot deadlock.
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        if (shownChanged)
        {
            ShownChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>What this register may not do as of <paramref name="now"/>, or
    /// <c>null</c> when it may sell.</summary>
    private ViewerCause? Evaluate(OwnLicence own, DateTimeOffset now)
    {
        if (!_terms.Held || own.MaySell)
        {
            return null;
        }

        // A resident register is blocked inside its days only when a valid seat statement
        // explicitly omits it. Having no statement does not block it.
        if (own.Standing == LicenceStanding.NoLicence && InGrace(now))
        {
            // Inside its days, a resident register is held only where its seat statement
            // leaves it out.
            return GraceLeftOut(own) is { } left
                ? ViewerCause.Of(new LicenceLapse(LicenceStanding.NoSeat, LicenceProblem.None,
                    RanOutAt: null, LastCheckIn: null, SeatsIssued: left.IssuedAt, _seatsFrom, _terms.Activated))
                : null;
        }

        return ViewerCause.Of(new LicenceLapse(own.Standing, own.Problem,
            RanOutAt: own.Standing == LicenceStanding.RanOut ? own.Licence?.ValidUntilAt : null,
            LastCheckIn: own.Licence?.IssuedAt,
            SeatsIssued: own.Standing == LicenceStanding.NoSeat ? own.Seats?.IssuedAt : null,
            SeatsFrom: own.Standing == LicenceStanding.NoSeat ? _seatsFrom : null,
            Activated: _terms.Activated)
        {
            KeyOnSite = own.Standing == LicenceStanding.NoLicence && KeyOnSite(),
            Trial = own.Standing == LicenceStanding.RanOut && (own.Licence?.Trial ?? false),
        });
    }

    /// <summary>Whether GALBERIX's site knows this register's key. It does not after a check-in
    /// answered that it does not. Otherwise the answer is whether the kept licence names
    /// this key. Without a licence, it is whether the migration row's key is the current one.</summary>
    private bool KeyOnSite()
    {
        // A site answer that the key is not known overrides whatever the kept licence or the
        // migration row say.
        if (_checkIn.LastKind == LicenceCheckInKind.UnknownKey)
        {
            return false;
        }

        string fingerprint = _fingerprint();
        Licence? licence = Licence.Check(_licence, _keys, _terms.CustomerKey ?? string.Empty, fingerprint).Licence;
        return licence is null ? MigratedKeyOnSite : licence.Register == fingerprint;
    }

    /// <summary>Whether this register is still inside its days as of <paramref name="now"/>.</summary>
    private bool InGrace(DateTimeOffset now) => MigrationEnds is { } end && now < end;

    /// <summary>The seat statement that leaves this resident register out, if there is one.</summary>
    private SeatList? GraceLeftOut(OwnLicence own)
        => own.Standing == LicenceStanding.NoLicence && own.Seats is { } seats && !seats.Lists(_fingerprint()) ? seats : null;

    /// <summary>Whether <paramref name="own"/> stands (as of <paramref name="now"/>) only
    /// because the register is inside its days. This requires that its seat statement does
    /// not leave it out.</summary>
    private bool OnGrace(OwnLicence own, DateTimeOffset now)
        => own.Standing == LicenceStanding.NoLicence && InGrace(now) && GraceLeftOut(own) is null;

    /// <summary>Takes the outcome of a check-in. It adopts what the answer brought back
    /// (keys, seat statement, instructions and, when maintained, the licence). It ends the
    /// migration days when GALBERIX's site said the register is not known or not licensed here.
    /// It keeps the outcome even when the check-in failed. Returns whether a licence was
    /// taken and what to say about it.</summary>
    public (bool Stood, string Said) Accept(LicenceCheckInAnswer answer, DateTimeOffset? nextTry = null)
    {
        ArgumentNullException.ThrowIfNull(answer);
        string said = answer.Message;
        bool licenceTaken = false;
        Update(() =>
        {
            // The wall clock, not the effective one, is used so that ClockOff measures how far
            // this register's own clock differs from the site's time.
            DateTimeOffset when = _wall();
            // A rejected answer still brings keys, seats and instructions. Only a maintained
            // answer offers a licence to take.
            if (answer.Kind is LicenceCheckInKind.Licensed or LicenceCheckInKind.OverSeats
                && answer.Grant is { } grant)
            {
                // Keys are adopted before seats and the licence, because both of those are checked
                // under the keys current at that moment.
                AdoptKeys(grant.Keys, from: "GALBERIX's site");
                AdoptSeats(grant.Seats, from: null);
                KeepInstructionsLocked(answer.Instructions);
                licenceTaken = true;
                if (answer.Kind == LicenceCheckInKind.Licensed)
                {
                    // A missing nonce becomes the empty string, not null, so the check still runs
                    // with a nonce and an answer without one does not match.
                    LicenceCheck taken = TakeLicenceLocked(grant.Licence, answer.Nonce ?? string.Empty);
                    if (taken.Good)
                    {
                        said = "Checked in with GALBERIX: paid up until " + When(taken.Licence!.ValidUntilAt) + ".";
                    }
                    else
                    {
                        licenceTaken = false;
                        said = "GALBERIX's site answered the check-in, but the licence it sent was not taken: " + taken.Words + ".";
                    }
                }
                else
                {
                    said = "This shop's account pays for fewer registers than it is using.";
                }
            }

            // The site's word ends the days only while they are still open. A register already
            // licensed keeps its row unchanged.
            if (answer.Kind is LicenceCheckInKind.UnknownKey or LicenceCheckInKind.Revoked
                && _migration is { Licensed: false, Ended: null } migration)
            {
                // GALBERIX's site's word ends this register's migration days.
                MigrationRow row = migration with
                {
                    Ended = answer.Kind == LicenceCheckInKind.UnknownKey
                        ? "GALBERIX's site does not know this register's key"
                        : "it was taken out of use on GALBERIX's site",
                };
                Write(MigrationRow_, row);
                _migration = row;
                said += " " + row.Ended + ": the time a register activated before licensing has to check in ends here.";
            }

            DateTimeOffset? lastAttempt = when;
            // LastSuccess moves only when a licence was actually taken. A failed or rejected
            // check-in keeps the earlier time.
            DateTimeOffset? lastSuccess = licenceTaken ? when : _checkIn.LastSuccess;
            LicenceCheckInKind? lastKind = answer.Kind;
            string lastWords = said;
            // Only a site-inactive answer carries a clock offset. Without the site's time,
            // the offset kept from before stays.
            TimeSpan? clockOff = lastKind == LicenceCheckInKind.ClockSkew && answer.SiteTime is { } site
                ? when - site
                : lastKind == LicenceCheckInKind.ClockSkew ? _checkIn.ClockOff : null;
            var state = new LicenceCheckInState(lastAttempt, lastSuccess, lastKind,
                lastWords, ClockOff: clockOff, NextTry: nextTry, Failure: answer.Failure?.Kind);
            Write(CheckInRow, state);
            _checkIn = state;
        });
        _record("Licence: " + said);
        return (licenceTaken, said);
    }

    /// <summary>Keeps <paramref name="licence"/> when it checks under this register's own
    /// keys. It then anchors the clock at the licence's issue time and marks the migration
    /// as licensed. The caller holds the gate.</summary>
    private LicenceCheck TakeLicenceLocked(SignedText? licence, string? nonce)
    {
        LicenceCheck check = Licence.Check(licence, _keys, _terms.CustomerKey ?? string.Empty, _fingerprint(), nonce);
        // A licence that fails the check is neither written nor used to move the clock.
        if (!check.Good)
        {
            return check;
        }

        Write(LicenceRow, licence);
        _licence = licence!;

        // The effective clock is not allowed below the licence's issue time.
        _clock.Anchor(check.Licence!.IssuedAt, _store.HighestOwnSequence(), _monotonic());
        _stamp = new StampPoint(_clock.Now, _clock.MonotonicAt);
        SaveClockLocked();

        // This is marked even if the days had already ended, so the row reflects that a licence
        // was taken.
        if (_migration is { Licensed: false } migration)
        {
            var row = migration with { Licensed = true };
            Write(MigrationRow_, row);
            _migration = row;
        }

        return check;
    }

    /// <summary>Takes an activation reply's keys, seat statement and licence.</summary>
    public (bool Taken, string Said) TakeActivation(LicenceGrant grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        string said = string.Empty;
        bool taken = false;
        Update(() =>
        {
            AdoptKeys(grant.Keys, from: "GALBERIX's site");
            AdoptSeats(grant.Seats, from: null);
            LicenceCheck check = TakeLicenceLocked(grant.Licence, null);
            taken = check.Good;
            said = check.Good
                ? "Set up on GALBERIX's site: paid up until " + When(check.Licence!.ValidUntilAt) + "."
                : "GALBERIX's site added this computer, but its licence was not taken: " + check.Words + ".";
        });
        _record("Licence: " + said);
        return (taken, said);
    }

    /// <summary>What GALBERIX's site has told this register to do, as signed texts ordered by
    /// sequence. They stay until <see cref="ForgetInstruction"/> or <see cref="AskAgain"/>
    /// takes them away.</summary>
    public IReadOnlyList<SignedText> Instructions
    {
        get { lock (_gate) return [.. _instructions]; }
    }

    /// <summary>The newest instruction sequence this register holds or has done. It is held
    /// back to before the first sequence awaiting a resend.</summary>
    public int InstructionsSequence
    {
        get
        {
            lock (_gate)
            {
                // Example: done 4, kept 5 and 7, gives 7. If 6 awaits a resend, the result is
                // min(7, 5) = 5, so the site sends again from 6 onward.
                int asked = _instructionsDone > 0 || _instructions.Count > 0
                    ? Math.Max(_instructionsDone, _instructions
                        .Select(i => SiteInstruction.Parse(i.Text)?.Sequence ?? 0)
                        .DefaultIfEmpty().Max())
                    : 0;
                return _awaitingResend.Count > 0 ? Math.Min(asked, _awaitingResend.Min - 1) : asked;
            }
        }
    }

    /// <summary>Adds each brought instruction whose sequence is neither done nor already
    /// kept. The list stays ordered by sequence. The caller holds the gate; this writes only
    /// the instructions row.</summary>
    private void KeepInstructionsLocked(IReadOnlyList<SignedText> brought)
    {
        bool changed = false;
        foreach (SignedText instruction in brought)
        {
            SiteInstruction? told = SiteInstruction.Parse(instruction.Text);
            // Something already done, already kept, or unreadable is skipped, so a repeated answer
            // is harmless.
            if (told is null || told.Sequence <= _instructionsDone
                || _instructions.Any(i => SiteInstruction.Parse(i.Text)?.Sequence == told.Sequence))
            {
                continue;
            }

            _instructions.Add(instruction);
            // Bringing a sequence back clears its pending resend, which releases the hold on
            // InstructionsSequence.
            _awaitingResend.Remove(told.Sequence);
            changed = true;
        }

        if (changed)
        {
            // The parse cannot fail here, because unreadable instructions were skipped above.
            _instructions = [.. _instructions.OrderBy(i => SiteInstruction.Parse(i.Text)!.Sequence)];
            WriteInstructionsLocked();
        }
    }

    /// <summary>Takes away the instructions at or below <paramref name="sequence"/> once
    /// they have been replied to, and rules out keeping them again.</summary>
    public void ForgetInstruction(int sequence)
    {
        lock (_gate)
        {
            _instructions.RemoveAll(i => (SiteInstruction.Parse(i.Text)?.Sequence ?? 0) <= sequence);
            // Only the exact sequence is cleared from the resend set. Earlier ones that are still
            // pending keep _instructionsDone held below them.
            _awaitingResend.RemoveWhere(s => s == sequence);
            _instructionsDone = Math.Max(_instructionsDone, sequence);
            if (_awaitingResend.Count > 0)
            {
                // Done may never pass an outstanding resend. Otherwise KeepInstructionsLocked
                // would reject the instruction when it is sent again.
                _instructionsDone = Math.Min(_instructionsDone, _awaitingResend.Min - 1);
            }

            WriteInstructionsLocked();
        }
    }

    /// <summary>Whether <paramref name="sequence"/> has been asked about again
    /// (<see cref="AskAgain"/>) and has not yet been brought back.</summary>
    public bool AwaitingResend(int sequence)
    {
        lock (_gate) return _awaitingResend.Contains(sequence);
    }

    /// <summary>Raised by <see cref="AskAgain"/> for a repeated asking. It carries how soon
    /// a check-in should follow.</summary>
    public event EventHandler<TimeSpan>? CheckInWithin;

    /// <summary>How soon a check-in follows the second, third and fourth asking about the
    /// same instruction (see <see cref="AskAgain"/>).</summary>
    public static IReadOnlyList<TimeSpan> AskAgainBackOff { get; } =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)];

    /// <summary>Asks GALBERIX's site again about an instruction after its landing failed. It drops
    /// the instructions at or above <paramref name="sequence"/> and marks the sequence as
    /// awaiting a resend. The first time, it asks for a check-in at once. After that it asks
    /// with <see cref="AskAgainBackOff"/>'s delays.</summary>
    public void AskAgain(int sequence)
    {
        int asked;
        lock (_gate)
        {
            // Everything from this sequence up is dropped, so the site's resend replays them in
            // order.
            _instructions.RemoveAll(i => (SiteInstruction.Parse(i.Text)?.Sequence ?? 0) >= sequence);
            if (sequence <= _instructionsDone)
            {
                _instructionsDone = sequence - 1;
            }

            _awaitingResend.Add(sequence);
            WriteInstructionsLocked();
            // The count is per sequence and never reset, so only the very first asking triggers an
            // immediate check-in.
            asked = _askedAgain[sequence] = _askedAgain.GetValueOrDefault(sequence) + 1;
        }

        if (asked == 1)
        {
            CheckInNeeded?.Invoke(this, EventArgs.Empty);
        }
        else if (asked - 2 < AskAgainBackOff.Count)
        {
            CheckInWithin?.Invoke(this, AskAgainBackOff[asked - 2]);
        }
    }

    private void WriteInstructionsLocked()
        => _store.WriteLicenceRow(InstructionsRow, _instructions.Count == 0 && _instructionsDone == 0 ? null : JsonSerializer.Serialize(_instructions, Json));

    /// <summary>Records when this register's next check-in is due.</summary>
    public void NextCheckIn(DateTimeOffset? at)
    {
        lock (_gate)
        {
            var state = _checkIn with { NextTry = at };
            Write(CheckInRow, state);
            _checkIn = state;
        }
    }

    /// <summary>Judges the licence a peer register showed. It adopts any newer key statement
    /// or seat statement the peer carried. It remembers what the peer showed, so that
    /// <see cref="StillAccepts"/> can judge it again later. When what the peer carried took
    /// this register's own licence or seat away, it asks for a check-in. Returns
    /// <see cref="PeerLicenceVerdict.NotJudged"/> when this register is not licensed.</summary>
    public PeerLicenceVerdict JudgePeer(string peerFingerprint, LicenceShown shown, bool migrating, string from,
        bool candidate = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(peerFingerprint);
        ArgumentNullException.ThrowIfNull(shown);
        if (!_terms.Held)
        {
            return PeerLicenceVerdict.NotJudged;
        }

        PeerLicenceVerdict? verdict = null;
        bool needCheckIn = false;
        Update(() =>
        {
            // Both facts are taken before adoption. A check-in is wanted only for a change this
            // peer caused: good to bad, or counted to left out.
            bool wasGood = OwnLicenceGood();
            bool leftOutBefore = LeftOut();
            if (shown.Keys is not null)
            {
                needCheckIn |= AdoptKeys(shown.Keys, from) && wasGood && !OwnLicenceGood();
            }

            if (shown.Seats is not null)
            {
                needCheckIn |= AdoptSeats(shown.Seats, from) && !leftOutBefore && LeftOut();
            }

            // Judging happens after adoption, so the peer is judged under any newer keys or seats
            // it just delivered.
            verdict = Judge(peerFingerprint, shown.Licence, migrating);
            Remember(peerFingerprint, shown, migrating, candidate);
        });
        if (needCheckIn)
        {
            _record($"Licence: {from} showed GALBERIX's signed word that this register's licence is no longer good; it checks in at once.");
            CheckInNeeded?.Invoke(this, EventArgs.Empty);
        }

        // The lambda always runs inside Update, so verdict is set by the time this line is
        // reached.
        return verdict!;
    }

    /// <summary>Judges a remembered peer again against this register's current truth.
    /// Returns <see cref="PeerLicenceVerdict.NotJudged"/> when this register is not licensed.</summary>
    public PeerLicenceVerdict? StillAccepts(string peerFingerprint, bool mayMigrate = true)
    {
        if (!_terms.Held)
        {
            return PeerLicenceVerdict.NotJudged;
        }

        lock (_gate)
        {
            AdvanceLocked();
            // An unknown peer is refused as a resident with no licence. It is never accepted by
            // default.
            return Seen(peerFingerprint, out (LicenceShown Shown, bool Migrating, long Heard) seen)
                ? Judge(peerFingerprint, seen.Shown.Licence, seen.Migrating && mayMigrate)
                : new PeerLicenceVerdict(false, LicenceStanding.NoLicence, LicenceProblem.Missing, null, "it has shown no licence yet");
        }
    }

    /// <summary>Does what <see cref="StillAccepts"/> does, but waits at most
    /// <paramref name="atMost"/> for the gate. Returns <see langword="null"/> when the gate
    /// could not be entered in that time.</summary>
    public PeerLicenceVerdict? TryStillAccepts(string peerFingerprint, bool mayMigrate, TimeSpan atMost)
    {
        if (!_terms.Held)
        {
            return PeerLicenceVerdict.NotJudged;
        }

        // Bounded waiting lets a caller that cannot block, such as a network handler, get null
        // instead of stalling behind a long mutation.
        if (!_gate.TryEnter(atMost))
        {
            return null;
        }

        try
        {
            AdvanceLocked();
            return Seen(peerFingerprint, out (LicenceShown Shown, bool Migrating, long Heard) seen)
                ? Judge(peerFingerprint, seen.Shown.Licence, seen.Migrating && mayMigrate)
                : new PeerLicenceVerdict(false, LicenceStanding.NoLicence, LicenceProblem.Missing, null, "it has shown no licence yet");
        }
        finally
        {
            _gate.Exit();
        }
    }

    /// <summary>The licence a peer last showed (carried unopened).</summary>
    public SignedText? ShownLicence(string peerFingerprint)
    {
        if (string.IsNullOrEmpty(peerFingerprint))
        {
            return null;
        }

        lock (_gate)
        {
            return !Seen(peerFingerprint, out (LicenceShown Shown, bool Migrating, long Heard) seen) ? null : seen.Shown.Licence;
        }
    }

    /// <summary>When this register's seat statement stopped counting a remembered peer, as
    /// the statement's issue time. Returns <c>null</c> when the peer is not left out.</summary>
    public DateTimeOffset? SeatGone(string peerFingerprint)
    {
        if (!_terms.Held || string.IsNullOrEmpty(peerFingerprint))
        {
            return null;
        }

        lock (_gate)
        {
            AdvanceLocked();
            return Seen(peerFingerprint, out (LicenceShown Shown, bool Migrating, long Heard) seen)
                && Judge(peerFingerprint, seen.Shown.Licence, seen.Migrating).Standing == LicenceStanding.NoSeat
                && SeatList.Check(_seats, _keys, _terms.CustomerKey ?? string.Empty) is { Good: true } check
                ? check.List!.IssuedAt
                : null;
        }
    }

    /// <summary>Judges a peer's licence under this register's own keys and seat statement,
    /// on the effective clock. A migrating peer without a licence is accepted until the
    /// migration days end, unless the seat statement leaves it out. The caller holds the gate.</summary>
    private PeerLicenceVerdict Judge(string peerFingerprint, SignedText? licence, bool migrating)
    {
        string? customerKey = _terms.CustomerKey;
        // With no customer key every peer is refused, including peers holding valid licences.
        if (string.IsNullOrEmpty(customerKey))
        {
            // A register that is not activated on GALBERIX's site cannot say which shop's registers
            // to trust, licence or none.
            return new PeerLicenceVerdict(false, LicenceStanding.NoLicence, LicenceProblem.OtherCustomer, null,
                "this register is not activated on GALBERIX's site, so it cannot tell which shop's registers to trust");
        }

        DateTimeOffset now = _clock.Now;

        var verdict = LicenceRule.Peer(_keys, _terms.ReleasePublicKey, customerKey, now, _seats, peerFingerprint, new LicenceShown(licence, null, null));
        if (verdict.MaySell)
        {
            return new PeerLicenceVerdict(true, verdict.Standing, verdict.Problem, verdict.Licence, string.Empty);
        }

        if (verdict.Standing == LicenceStanding.NoLicence && verdict.Problem == LicenceProblem.Missing
            && migrating && now < _terms.GraceEnds)
        {
            SeatListCheck? seats = SeatList.Check(_seats, _keys, customerKey);
            // A peer is refused only when a valid seat statement exists and omits it. With no
            // valid statement it is given the benefit of the doubt.
            return seats is null || !seats.Good || seats.List!.Lists(peerFingerprint)
                ? new PeerLicenceVerdict(true, LicenceStanding.NoLicence, LicenceProblem.Missing, null, string.Empty)
                : new PeerLicenceVerdict(false, LicenceStanding.NoSeat, LicenceProblem.None, null,
                    "it isn't paid for on GALBERIX's site any more (as of " + Day(seats.List.IssuedAt) + ")");
        }

        string what = verdict.Standing == LicenceStanding.NoSeat
            ? "it isn't paid for on GALBERIX's site any more (as of " + Day(SeatList.Check(_seats, _keys, customerKey)!.List!.IssuedAt) + ")"
            : verdict.Standing == LicenceStanding.RanOut
                ? "its licence ran out on " + Day(verdict.Licence!.ValidUntilAt)
                : verdict.Problem switch
                {
                    LicenceProblem.Missing => migrating ? "it shows no licence, and the time registers activated before licensing had to get one has passed" : "it shows no licence (it runs an older program - update it)",
                    LicenceProblem.OtherCustomer => "its licence is for another shop",
                    LicenceProblem.OtherRegister => "its licence is for another register's key",
                    _ => "it shows " + LicenceCheck.Explain(verdict.Problem),
                };
        return new PeerLicenceVerdict(false, verdict.Standing, verdict.Problem, verdict.Licence, what);
    }

    /// <summary>Whether <paramref name="peerFingerprint"/> has been heard from, among the
    /// peers or the candidates. The caller holds the gate.</summary>
    private bool Seen(string peerFingerprint, out (LicenceShown Shown, bool Migrating, long Heard) seen)
        => _peers.TryGetValue(peerFingerprint, out seen) || _candidates.TryGetValue(peerFingerprint, out seen);

    /// <summary>Remembers what one peer showed. When that peer's store is past its cap
    /// (<see cref="PeersRemembered"/> / <see cref="CandidatesRemembered"/>), the entries
    /// heard from longest ago are evicted. A <paramref name="candidate"/> that is not already
    /// a peer lands among the candidates. A confirmed peer is taken out of them.</summary>
    private void Remember(string peerFingerprint, LicenceShown shown, bool migrating, bool candidate)
    {
        // Only the licence is stored. Keys and seats have already been adopted above and are not
        // kept per peer.
        var entry = (new LicenceShown(shown.Licence, null, null), migrating, ++_heard);
        // A candidate that is already a peer updates its peer entry, so it is never demoted.
        var store = candidate && !_peers.ContainsKey(peerFingerprint) ? _candidates : _peers;
        if (!candidate)
        {
            _candidates.Remove(peerFingerprint);
        }

        store[peerFingerprint] = entry;
        int cap = store == _peers ? PeersRemembered : CandidatesRemembered;
        if (store.Count > cap)
        {
            // Heard is a strictly rising counter, so the smallest values are the ones heard from
            // longest ago. Normally exactly one is evicted.
            foreach (string quietest in store.OrderBy(p => p.Value.Heard).Take(store.Count - cap).Select(p => p.Key).ToList())
            {
                store.Remove(quietest);
            }
        }
    }

    /// <summary>Adopts a key roll statement when it checks under this register's keys and
    /// rolls them. When that happens, it keeps the statement, and it drops the kept seat
    /// statement if that no longer checks under the new keys. The caller holds the gate.
    /// Returns whether the keys rolled.</summary>
    private bool AdoptKeys(SignedText? statement, string from)
    {
        if (statement is null)
        {
            return false;
        }

        LicenceKeyAdoption adoption = _keys.Adopt(statement, _terms.ReleasePublicKey);
        switch (adoption.Outcome)
        {
            case LicenceKeyRollOutcome.Adopted:
                SeatListCheck? seats = SeatList.Check(_seats, adoption.Keys, _terms.CustomerKey ?? string.Empty);
                // Checked against the new keys before switching. A statement that only the old
                // keys could verify would otherwise linger unverifiable.
                bool dropSeats = seats is not { Good: true };
                // The row is written before the in-memory switch, so a failed write leaves memory
                // on the old keys.
                Write(KeysRow, statement);
                if (dropSeats)
                {
                    WriteSeats(null, null);
                }

                _keys = adoption.Keys;
                if (dropSeats)
                {
                    _seats = null;
                    _seatsFrom = null;
                }

                _record($"Licence: the licence keys were rolled (from {from}): {_keys}.");
                return true;
            case LicenceKeyRollOutcome.Unchanged:
                return false;
            default:
                _record($"Licence: a key roll statement from {from} was not taken ({adoption.Outcome}).");
                return false;
        }
    }

    /// <summary>Adopts a seat statement when it checks under this register's keys. It
    /// replaces the kept copy when it was issued later, and is ignored otherwise. The row
    /// keeps <paramref name="from"/> with it. The caller holds the gate. Returns whether it
    /// was replaced.</summary>
    private bool AdoptSeats(SignedText? seats, string? from)
    {
        string customerKey = _terms.CustomerKey ?? string.Empty;
        SeatListCheck? kept = SeatList.Check(seats, _keys, customerKey);
        if (kept is not { Good: true })
        {
            return false;
        }

        SeatList? current;
        SeatListCheck? have = SeatList.Check(_seats, _keys, customerKey);
        current = have is { Good: true } ? have.List : null;
        // An equal issue time is rejected as well. A replay, or a statement with the same
        // timestamp, cannot replace the kept one.
        if (current is not null && kept.List!.IssuedAt <= current.IssuedAt)
        {
            return false;
        }

        Write(SeatsRow_, new SeatsRowBody(seats!.Text, seats.Signature, from));
        _seats = seats;
        _seatsFrom = from;
        return true;
    }

    /// <summary>Whether this register's own licence checks under its current keys.</summary>
    private bool OwnLicenceGood()
        => Licence.Check(_licence, _keys, _terms.CustomerKey ?? string.Empty, _fingerprint()) is { Good: true };

    /// <summary>Whether this register, judged afresh on the effective clock, is left out by
    /// its seat statement. This counts both the left-out standing and a left-out register
    /// inside its days.</summary>
    private bool LeftOut()
    {
        OwnLicence own = LicenceRule.Own(_keys, _terms.CustomerKey ?? string.Empty, _fingerprint(), _licence, _seats, _clock.Now);
        // The day check applies too: a resident inside its days that is left out counts, so a
        // peer's new seat statement can prompt a check-in.
        return own.Standing == LicenceStanding.NoSeat || (InGrace(_clock.Now) && GraceLeftOut(own) is not null);
    }

    /// <summary>Advances the effective clock to the wall clock and writes it.</summary>
    public void SaveClock()
    {
        lock (_gate)
        {
            AdvanceLocked();
            SaveClockLocked();
        }
    }

    private void SaveClockLocked()
    {
        _savedAt = _clock.Now;
        if (_terms.Held)
        {
            // A register that holds no licence never writes its clock, which matches its in-memory
            // store.
            Write(ClockRow, _clock.State);
        }
    }

    /// <summary>The desk's own heartbeat. It judges the licence again at every
    /// <see cref="RefreshEvery"/>, and saves the clock when it ends.
    /// <paramref name="delay"/> is <see cref="Task.Delay(TimeSpan,CancellationToken)"/>
    /// unless a test supplies its own wait.</summary>
    public async Task RunAsync(CancellationToken cancellationToken, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= Task.Delay;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The first refresh comes one interval after start. The constructor has already
                // judged once.
                await delay(RefreshEvery, cancellationToken).ConfigureAwait(false);
                Refresh();
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down: the clock is saved below
        }
        finally
        {
            try
            {
                SaveClock();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException or ObjectDisposedException or InvalidOperationException)
            {
                // the store may no longer take writes as the program closes; the next start
                // rebuilds the clock
                _record("Licence: the effective clock could not be saved as the program closed (" + ex.Message + "); it is rebuilt at the next start.");
            }
        }
    }

    private void Write<T>(string key, T value) => _store.WriteLicenceRow(key, value is null ? null : JsonSerializer.Serialize(value, Json));

    /// <summary>Writes the seat row together with where it came from.</summary>
    private void WriteSeats(SignedText? seats, string? from)
        => _store.WriteLicenceRow(SeatsRow_, seats is null ? null : JsonSerializer.Serialize(new SeatsRowBody(seats.Text, seats.Signature, from), Json));

    private static T? Read<T>(string? json) where T : class
    {
        if (json is null) return null;
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }

    private static SignedText? Signed(string? json)
        => Read<SignedText>(json) is { Text: not null, Signature: not null } signed ? signed : null;

    /// <summary>The stored seat-statement body: its signed part and where it came from.</summary>
    private sealed record SeatsRowBody(string Text, string Signature, string? From);

    /// <summary>When this register's migration began, whether it has taken a licence, the
    /// key it began under, and why its days ended, if they did.</summary>
    private sealed record MigrationRow(DateTimeOffset FirstRun, bool Licensed, string? Key = null, string? Ended = null);

    /// <summary>The effective time and the monotonic reading it was taken at.</summary>
    private sealed record StampPoint(DateTimeOffset Floor, TimeSpan Monotonic);

    /// <summary>Reads back what <see cref="KeepGrant"/> or <see cref="WriteSeats"/> put
    /// there. It gives the signed text (<c>null</c> when the row holds none) and the
    /// recorded provenance.</summary>
    private static (SignedText? Seats, string? From) SeatsRow(string? json)
    {
        SeatsRowBody? body = Read<SeatsRowBody>(json);
        return body is not { Text: { } text, Signature: { } signature }
            ? ((SignedText?)null, (string?)null)
            : (new SignedText(text, signature), body.From);
    }

    /// <summary>A date in the local time zone.</summary>
    private static string Day(DateTimeOffset at)
        => TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>A date and time in the local time zone, the time rendered the shop's way
    /// (<see cref="ShopCoverage.Time"/>).</summary>
    private static string When(DateTimeOffset at)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local);
        return local.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " at " + ShopCoverage.Time(local);
    }
}
