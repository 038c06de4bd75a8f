using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.TimeClock;

namespace JalmeTia.Data;

public sealed class ClockPersonChangedMeanwhileException(string name)
    : InvalidOperationException($"{name} was changed on another register since it was opened here. Reload, reapply, save again.")
{
    public string Name { get; } = name;
}

/// <summary>
/// The time clock: people clock in and out with their clock code, and an admin puts people on the clock, gives
/// them codes and adds, corrects or strikes punches.
/// </summary>
public sealed class TimeClockDesk(
    ITimeClockStore store,
    PinVault pins,
    Func<DateTimeOffset> now,
    Func<(int Number, string Location)> register,
    Func<TimeClockSettings> settings,
    ActivityLog? log = null,
    Action<string>? recordSecurity = null,
    int iterations = 600_000,
    ISecretProtector? secrets = null)
{
    /// <summary>One lock for every desk in this process.</summary>
    private static readonly Lock Gate = new();

    /// <summary>Refused clock codes per store, counted per day.</summary>
    private static readonly ConditionalWeakTable<ITimeClockStore, StrongBox<(DateOnly Day, int Times)>> Wrong = new();

    /// <summary>The clock code is already someone else's, or is an admin PIN.</summary>
    public const string CodeTaken = "That code is already in use. Choose another.";

    /// <summary>The typed code is not exactly one person's clock code.</summary>
    public const string NobodysCode = "Nothing was recorded: that is not a clock code on the time clock. "
        + "Type it again, or ask an admin.";

    /// <summary>The ordinal in English: <c>11th, 12th, 13th</c> and <c>21st, 22nd</c>, not <c>11st</c>.</summary>
    private static string Ordinal(int n) => n % 100 is >= 11 and <= 13
        ? string.Create(CultureInfo.InvariantCulture, $"{n}th")
        : string.Create(CultureInfo.InvariantCulture, $"{n}{(n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" }}");

    /// <summary>All people and punches, as stored now.</summary>
    public ClockBook Book() => new(store.People(), store.Punches());

    /// <summary>
    /// All people and punches, and for every person the version it was read at. Pass that version back with a
    /// change to that person.
    /// </summary>
    public (ClockBook Book, IReadOnlyDictionary<Guid, Guid> Versions) Loaded()
    {
        var (people, versions) = store.Loaded();

        // The punches are read after the people, so both reads come from the store as it stands at
        // this call.
        return (new(people, store.Punches()), versions);
    }

    /// <summary>The people as stored now, without punches, and their versions.</summary>
    private (ClockBook Book, IReadOnlyDictionary<Guid, Guid> Versions) PeopleNow()
    {
        var (people, versions) = store.Loaded();

        // The people-only read feeds the admin checks, and it leaves out punches because these
        // checks never need them.
        return (new(people, Array.Empty<ClockPunch>()), versions);
    }

    /// <summary>The version that a person was read at.</summary>
    private static Guid? VersionOf(IReadOnlyDictionary<Guid, Guid> versions, Guid? id) =>
        id is { } found && versions.TryGetValue(found, out var version) ? version : null;

    /// <summary>The pay period that a day goes in - both ends, inclusive.</summary>
    public (DateOnly From, DateOnly To) PeriodOf(DateOnly day) => settings().PeriodOf(day);

    /// <summary>Clocks in or out the one active person whose clock code this is.</summary>
    public ClockAnswer Punch(ReadOnlySpan<char> code)
    {
        // One static gate serialises every desk in the process. The direction read from the book
        // and the punch recorded from it then cannot interleave with another punch or an admin
        // change, so two quick clock-ins cannot both come out as In.
        using var locked = Gate.EnterScope();
        var people = this.Book();
        var (found, corrupt) = ClockCodes.Match(people.Active, code);

        if (corrupt)
        {
            return new(
                false,
                [
                    "This computer could not check the code (its cryptography failed). "
                        + "Nothing was recorded."
                ]);
        }

        // Both zero matches and more than one match are refused. A code shared by two active
        // people never records a punch for either of them, and an admin has to give one of them a
        // new code.
        if (found.Count != 1)
        {
            var day = ClockMinutes.DayOf(now());
            // The refusal count is kept per store instance and dropped when that store is
            // collected. A new day restarts it at 1. For example, a third refusal on one day logs
            // "3rd", and the first refusal on the next day logs "1st".
            var wrong = Wrong.GetOrCreateValue(store);
            wrong.Value = wrong.Value.Day == day ? (day, wrong.Value.Times + 1) : (day, 1);
            var step = wrong.Value.Times;

            recordSecurity?.Invoke(
                found.Count > 1
                    ? $"time clock: a clock code typed is more than one person's "
                      + $"({string.Join(", ", found.Select(static m => m.Name))}) - nothing recorded; an admin gives "
                      + $"one of them a new clock code ({Ordinal(step)} refused code today on this register)"
                    : $"time clock: a clock code that is nobody's - nothing recorded "
                      + $"({Ordinal(step)} today on this register)");

            return new(false, [NobodysCode]);
        }

        var person = found[0];
        var at = now();
        var (number, location) = register();
        // The direction and the open shift are read before recording, from the book taken under
        // the gate. The clock-out text below relies on this shift's In punch.
        var next = people.Next(person.Id);
        var shift = people.OpenShift(person.Id);

        var punch = new ClockPunch(Guid.CreateVersion7(at), person.Id, person.Name, next, at, number, location);

        try
        {
            store.Record(punch);
        }
        catch (RegisterBehindException closed)
        {
            // A refusal from the store records nothing. The log entry is written with keep set to
            // false, and the person is asked to type again.
            log?.Write("Time clock", person.Name + ": not clocked - " + closed.Message, succeeded: false);

            return new(false, [closed.Message + " Type the clock code again."]);
        }

        log?.Write("Time clock", $"{person.Name} clocked {(next is PunchDirection.In ? "in" : "out")} at "
                                    + ClockMinutes.Time(at));

        // The book is read again after recording, so the period total includes the punch just
        // made.
        var all = this.Book();
        var (from, to) = this.PeriodOf(ClockMinutes.DayOf(at));
        var worked = all.MinutesIn(person.Id, from, to);
        // "so far" is added only on clock-in, because the person is still on the clock.
        var period = $"This pay period ({TimeClockSettings.Dates((from, to))}): {ClockMinutes.Words(worked)}"
                     + (next is PunchDirection.In ? " so far." : ".");

        if (next is PunchDirection.In)
        {
            return new(true, [person.Name + " clocked in at " + ClockMinutes.Time(at) + ".", period]);
        }

        // This is the clock-out branch. The open shift read before recording supplies the In time,
        // and that In time is what gives the clock-out its direction.
        var inAt = shift.In!.At;
        var goneFor = ClockMinutes.Between(inAt, at);

        // The start day is shown only when the shift went past midnight.
        var since = ClockMinutes.DayOf(inAt) == ClockMinutes.DayOf(at) ? ClockMinutes.Time(inAt)
            : ClockMinutes.Day(inAt) + " " + ClockMinutes.Time(inAt);

        return new(
            true,
            [
                person.Name + " clocked out at " + ClockMinutes.Time(at) + ".",
                $"Worked this time: {ClockMinutes.Words(goneFor)} (in at {since}).",
                period
            ]);
    }

    /// <summary>Puts a user on the time clock with a clock code, or back on it.</summary>
    public ClockPerson MarkUser(UserInfo user, ReadOnlySpan<char> code, AuthorizationResult by)
    {
        ArgumentNullException.ThrowIfNull(user);

        var existing = this.Book().ForUser(user.Id);

        return this.Put(
            existing?.Id,
            user.Name,
            ClockPersonKind.User,
            code,
            by,

            p => p with
            {
                UserId = user.Id
            },

            existing is null ? "put on the time clock" : "put back on the time clock");
    }

    /// <summary>Puts a vendor on the time clock with a clock code, or back on it.</summary>
    public ClockPerson MarkVendor(Dealer vendor, ReadOnlySpan<char> code, AuthorizationResult by)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        if (vendor.Id == Guid.Empty)
        {
            throw new ArgumentException("Save the vendor first.", nameof(vendor));
        }

        var existing = this.Book().ForVendor(vendor.Id);

        return this.Put(
            existing?.Id,
            vendor.Name,
            ClockPersonKind.Vendor,
            code,
            by,
            p => p with { VendorId = vendor.Id, VendorCode = vendor.Code },
            existing is null ? "put on the time clock" : "put back on the time clock");
    }

    /// <summary>An employee that is on the time clock only, with no user and no vendor.</summary>
    public ClockPerson AddEmployee(string name, ReadOnlySpan<char> code, AuthorizationResult by)
    {
        var trimmed = CleanName(name);

        // Names clash case-insensitively under the current culture, and only with active people. A
        // removed person's name may be reused.
        if (this.Book().Active.Any(p => string.Equals(p.Name, trimmed, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Someone on the time clock is already called " + trimmed + ".", nameof(name));
        }

        return this.Put(null, trimmed, ClockPersonKind.Employee, code, by, static p => p, "added to the time clock (time clock only)");
    }

    /// <summary>Gives a person a new clock code; a person that was taken off is put back on.</summary>
    public ClockPerson NewCode(Guid personId, ReadOnlySpan<char> code, AuthorizationResult by, Guid? shown = null)
    {
        var person = this.Book().Person(personId)
                     ?? throw new ArgumentException("There is no such person on the time clock.", nameof(personId));

        return this.Put(
            person.Id,
            person.Name,
            person.Kind,
            code,
            by,
            p => p with { UserId = person.UserId, VendorId = person.VendorId, VendorCode = person.VendorCode },
            person.Active ? "given a new clock code" : "put back on the time clock with a new clock code",
            shown);
    }

    /// <summary>Renames a person on the time clock.</summary>
    public ClockPerson Rename(Guid personId, string name, AuthorizationResult by, Guid? shown = null)
    {
        ArgumentNullException.ThrowIfNull(by);
        var trimmed = CleanName(name);

        using var locked = Gate.EnterScope();

        var (people, versions) = this.PeopleNow();

        var person = people.Person(personId)
                     ?? throw new ArgumentException("There is no such person on the time clock.", nameof(personId));

        // The person being renamed is skipped, so a change of letter case alone is allowed.
        if (people.Active.Any(p =>
                p.Id != personId && string.Equals(p.Name, trimmed, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Someone on the time clock is already called " + trimmed + ".", nameof(name));
        }

        var renamed = this.Stamped(person with { Name = trimmed }, by);
        // The screen's version wins over the fresh read, for the same reason as in Put.
        store.Save(renamed, shown is { } held ? held : VersionOf(versions, person.Id));
        this.Said(person.Name + " renamed " + trimmed + " on the time clock", by);

        return renamed;
    }

    /// <summary>Takes a person off the time clock; their punches stay.</summary>
    public ClockPerson TakeOff(Guid personId, AuthorizationResult by, Guid? shown = null)
    {
        ArgumentNullException.ThrowIfNull(by);

        using var locked = Gate.EnterScope();

        var (people, versions) = this.PeopleNow();

        var person = people.Person(personId)
                     ?? throw new ArgumentException("There is no such person on the time clock.", nameof(personId));

        var off = this.Stamped(person with { Active = false }, by);
        // The screen's version wins here too. Only Active changes, and the person's punches are
        // left as they are.
        store.Save(off, shown is { } held ? held : VersionOf(versions, person.Id));
        this.Said(person.Name + " taken off the time clock", by);

        return off;
    }

    /// <summary>Adds a punch that was missed, with the reason.</summary>
    public ClockPunch AddPunch(
        Guid personId,
        PunchDirection direction,
        DateTimeOffset at,
        string reason,
        AuthorizationResult by)
    {
        ArgumentNullException.ThrowIfNull(by);

        using var locked = Gate.EnterScope();

        var person = this.Book().Person(personId)
                     ?? throw new ArgumentException("There is no such person on the time clock.", nameof(personId));

        var punch = this.AdminPunch(
            Guid.CreateVersion7(),
            person,
            direction,
            at,
            PunchSource.Added,
            null,
            reason,
            by);

        store.Record(punch);
        this.Said(
            $"{person.Name}: clock {(direction is PunchDirection.In ? "in" : "out")} "
            + $"{ClockMinutes.Day(at)} {ClockMinutes.Time(at)} added - \"{punch.Reason}\"",
            by);

        return punch;
    }

    /// <summary>Corrects a punch that counts: a new punch names the line that it corrects.</summary>
    public ClockPunch ChangePunch(
        Guid line,
        PunchDirection direction,
        DateTimeOffset at,
        string reason,
        AuthorizationResult by)
    {
        ArgumentNullException.ThrowIfNull(by);

        using var locked = Gate.EnterScope();

        var book = this.Book();

        // Only a punch that still counts can be corrected or struck. A line already struck or
        // replaced is refused with the same message as an unknown line.
        var effective = book.Effective.FirstOrDefault(p => p.Line == line)
                        ?? throw new ArgumentException("That punch does not count any more (struck), or is not here.", nameof(line));

        var person = book.Person(effective.Current.PersonId);

        // Corrections keep the same person as the punch they replace. Only the direction and time
        // change.
        var punch = this.AdminPunch(
            Guid.CreateVersion7(),
            person,
            direction,
            at,
            PunchSource.Changed,
            line,
            reason,
            by);

        store.Record(punch);

        this.Said(
            $"{person.Name}: {effective.Describe()} on {ClockMinutes.Day(effective.At)} corrected to "
            + $"{(direction is PunchDirection.In ? "in" : "out")} {ClockMinutes.Day(at)} {ClockMinutes.Time(at)} - "
            + $"\"{punch.Reason}\"",
            by);

        return punch;
    }

    /// <summary>Strikes a punch: a new punch names the struck line, and nothing is deleted.</summary>
    public ClockPunch StrikePunch(Guid line, string reason, AuthorizationResult by)
    {
        ArgumentNullException.ThrowIfNull(by);

        using var locked = Gate.EnterScope();

        var book = this.Book();

        var effective = book.Effective.FirstOrDefault(p => p.Line == line)
                        ?? throw new ArgumentException("That punch does not count any more (struck), or is not here.", nameof(line));

        var person = book.Person(effective.Current.PersonId);

        var punch = this.AdminPunch(
            Guid.CreateVersion7(),
            person,
            effective.Direction,
            effective.At,
            PunchSource.Removed,
            line,
            reason,
            by);

        store.Record(punch);
        this.Said($"{person.Name}: {effective.Describe()} on {ClockMinutes.Day(effective.At)} struck - "
                  + $"\"{punch.Reason}\"", by);

        return punch;
    }

    /// <summary>The person's clock code, when it was kept sealed and a protector is there; otherwise null.</summary>
    public string? CodeOf(ClockPerson person)
    {
        ArgumentNullException.ThrowIfNull(person);

        var sealed_ = person.SealedCode;

        // A code is returned only when it was sealed and this desk has a protector. Otherwise the
        // caller gets null and shows nothing.
        return sealed_ is null || secrets is null ? null : secrets.Unprotect(sealed_);
    }

    /// <summary>Notes that the clock codes were shown to <paramref name="by"/>.</summary>
    public void CodesShown(AuthorizationResult by)
    {
        ArgumentNullException.ThrowIfNull(by);

        this.Said("clock codes shown on Settings > Time clock", by);
    }

    /// <summary>Why a reason is refused, or null when it is fine.</summary>
    public static string? ReasonProblem(string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? "Say why - every added or corrected punch keeps its reason."
            : CardNumberFilter.RefusalFor([reason]);

    /// <summary>
    /// Saves a person with a new clock code, refused when the code is another active person's or an admin PIN.
    /// </summary>
    private ClockPerson Put(
        Guid? id,
        string name,
        ClockPersonKind kind,
        ReadOnlySpan<char> code,
        AuthorizationResult by,
        Func<ClockPerson, ClockPerson> link,
        string what,
        Guid? shown = null)
    {
        ArgumentNullException.ThrowIfNull(by);

        // The code is hashed with `iterations` rounds (600,000 by default) before the gate is
        // taken, so the slow derivation does not hold up punches on other desks.
        var process = ClockCodes.Store(code, iterations);

        using var locked = Gate.EnterScope();

        var (people, versions) = this.PeopleNow();

        // The person being changed is left out of the match. Giving someone their own current code
        // again is then not refused as taken.
        var (found, corrupt) = ClockCodes.Match(people.Active.Where(p => id is not { } me || p.Id != me).ToList(), code);

        if (corrupt)
        {
            throw new InvalidOperationException("This computer could not check the code (its cryptography failed).");
        }

        // A clock code may not equal any admin PIN either. Otherwise typing an admin PIN at the
        // clock could punch someone.
        if (found.Count > 0 || pins.PinInUse(code))
        {
            throw new ArgumentException(CodeTaken, nameof(code));
        }

        // An existing person keeps their id, and a new person gets a time-ordered id. Put always
        // saves the person as active, which is how NewCode puts a removed person back on.
        var candidate = this.Stamped(link(new(id ?? Guid.CreateVersion7(now()), name, kind, process, true, by.Operator, 0, now())), by)
            with { SealedCode = Sealed(code) };

        // A version passed in from the caller's screen wins over the one read just now. A change
        // made elsewhere since that screen was loaded then reaches the store as a stale version
        // rather than being overwritten.
        store.Save(candidate, shown is { } held ? held : VersionOf(versions, id));
        this.Said($"{name} ({candidate.KindText}) {what}", by);

        return candidate;
    }

    /// <summary>The code sealed for showing later, or null when there is no protector or sealing fails.</summary>
    private string? Sealed(ReadOnlySpan<char> code)
    {
        if (secrets is null)
        {
            return null;
        }

        try
        {
            return secrets.Protect(new(code));
        }
        catch (Exception ex) when (ex is InvalidOperationException or CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Who changed the person, from which register, and when.</summary>
    private ClockPerson Stamped(ClockPerson person, AuthorizationResult by)
    {
        var (number, _) = register();

        return person with
        {
            By = by.Operator,
            AdminPinEntered = by.AdminPinEntered,
            Register = number,
            At = now()
        };
    }

    /// <summary>A punch made by an admin, with its reason.</summary>
    private ClockPunch AdminPunch(
        Guid id,
        ClockPerson person,
        PunchDirection direction,
        DateTimeOffset at,
        PunchSource source,
        Guid? corrects,
        string reason,
        AuthorizationResult by)
    {
        // An empty, blank or filter-refused reason stops the punch before anything is recorded.
        // The reason is kept trimmed.
        var problem = ReasonProblem(reason);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(reason));
        }

        var (number, location) = register();

        return new(id, person.Id, person.Name, direction, at, number, location)
        {
            Source = source,
            Corrects = corrects,
            Reason = reason.Trim(),
            By = by.Operator,
            AdminPinEntered = by.AdminPinEntered,
            RecordedAt = now()
        };
    }

    /// <summary>Writes a change to the activity log and the security log.</summary>
    private void Said(string what, AuthorizationResult by)
    {
        // The same text goes to the activity log and, with a "time clock:" prefix, to the security
        // log. It notes whether an admin PIN was entered.
        var detail = what + " - by " + by.Operator.Name + (by.AdminPinEntered ? ", admin PIN" : string.Empty);

        log?.Write("Time clock", detail);
        recordSecurity?.Invoke("time clock: " + detail);
    }

    /// <summary>The trimmed name, refused when empty or when the card number filter refuses it.</summary>
    private static string CleanName(string? name)
    {
        // A null name is treated as empty and refused like a blank one.
        var trimmed = (name ?? string.Empty).Trim();

        return trimmed.Length is 0
            ? throw new ArgumentException("Type the person's name.", nameof(name))
            : CardNumberFilter.RefusalFor([trimmed]) is { } problem
                ? throw new ArgumentException(problem, nameof(name))
                : trimmed;
    }
}
