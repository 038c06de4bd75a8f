using System.Globalization;
using System.Security.Cryptography;

namespace JalmeTia.Core.Security;

/// <summary>
/// The pairing window an admin opens to add a new register: it stays open for <see cref="Length"/>,
/// allows <see cref="WrongTriesAllowed"/> wrong codes and adds one register.
/// </summary>
public sealed class PairingWindow
{
    public const int WrongTriesAllowed = 3;

    /// <summary>Long enough for the admin to walk between registers.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromMinutes(10);

    public PairingWindow(DateTimeOffset openedAt) => OpenedAt = openedAt;

    public DateTimeOffset OpenedAt { get; }
    public DateTimeOffset Closes => OpenedAt + Length;

    public int WrongTries { get; private set; }

    /// <summary>One register per window.</summary>
    public bool Used { get; private set; }

    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Why this window is closed, or null when it is open.
    /// </summary>
    public string? ClosedWhy(DateTimeOffset now) =>
        Used ? "This window has added a register already. Esc, then Alt-L to add another."
        : WrongTries >= WrongTriesAllowed
            ? $"{WrongTriesAllowed} wrong codes: this window is closed. Esc, then Alt-L to start again."
        : now >= Closes
            ? $"The {Length.TotalMinutes.ToString("0", CultureInfo.InvariantCulture)} minutes are up: this window is closed. Esc, then Alt-L to start again."
        : null;

    public PairingAttempt Try(string? typed, IReadOnlyList<AdmissionRequest> answering,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(answering);

        // A closed window answers before the code is even read, so once it has shut no guess is
        // counted or checked against the registers.
        if (ClosedWhy(now) is { } closed)
            return new PairingAttempt(PairingOutcome.Closed, closed, null);

        // A malformed entry returns before the wrong-try count, so a typo in the shape of the code
        // never uses up one of the three tries.
        if (Normalise(typed) is not { } code)
            return new PairingAttempt(PairingOutcome.NotACode,
                "A code is 12 letters and digits, as the new register shows it: K7Q2-9MXA-4RTB.",
                null);

        // With no register answering there is nothing to compare against, so this is not counted
        // as a wrong try either.
        if (answering.Count == 0)
            return new PairingAttempt(PairingOutcome.NoneAnswered,
                "No new register answered on the network. Check it shows its code on the Join screen and is connected, then Enter again.",
                null);

        // Both sides go through Normalise, so "k7q2 9mxa 4rtb" matches a register showing
        // K7Q2-9MXA-4RTB; a register whose own code does not normalise gives null and never
        // matches.
        var found = answering.FirstOrDefault(r => Normalise(r.PairingCode) == code);
        if (found is not null)
            return new PairingAttempt(PairingOutcome.Found,
                "Found: the new register showing " + found.PairingCode + ".", found);

        // Only a well-formed code that no answering register shows costs a try; on the third, left
        // is 0 and ClosedWhy now gives the closed message.
        WrongTries++;
        var left = WrongTriesAllowed - WrongTries;
        var reason = left <= 0
            ? "No new register shows that code. " + ClosedWhy(now)
            : $"No new register shows that code. Check it against the new register's screen. {left} {(left == 1 ? "try" : "tries")} left.";
        return new PairingAttempt(PairingOutcome.Wrong, reason, null);
    }

    /// <summary>
    /// Try does not mark the window used on a match; the caller calls this once the register has
    /// been added, and ClosedWhy then refuses further tries.
    /// </summary>
    public void Use() => Used = true;

    /// <summary>
    /// 12 letters and digits in four fours, written any which way: the dashes, the
    /// spaces and the case are the page's choice, not the code's.
    /// </summary>
    public static string? Normalise(string? typed)
    {
        if (typed is null) return null;
        var code = typed.Where(c => !char.IsWhiteSpace(c) && c != '-')
            .Select(char.ToUpperInvariant).ToArray();
        return code.Length == 12 && code.All(c => Alphabet.Contains(c, StringComparison.Ordinal))
            ? new string(code)
            : null;
    }
}
