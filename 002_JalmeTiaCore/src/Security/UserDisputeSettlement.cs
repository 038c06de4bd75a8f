using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalmeTia.Core.Security;

/// <summary>
/// Somebody gave a login credential to two people, each person signed in as themselves until one sent their changed
/// logins to the mall's register database. This is the judgement an admin settled: which person is the one, and what
/// the login target means afterwards.
/// </summary>
/// <remarks>
/// The choice was the same as for customer and item disputes: keep the side that was there first, let the matching
/// one through.
///
/// What it comes to is OWNERSHIP of the login target: the first side keeps the account, the second side is given a
/// fresh id to carry theirs on.
/// </remarks>
public sealed record UserDisputeSettlement(
    Guid Id,
    string Listed,
    string? Counterpart,
    bool Take,
    DateTimeOffset At,
    string StationName,
    string AdminId,
    string AdminName)
{
    /// <summary>
    /// The credentials settled together, when more than two were, so the same set is the same key on every register.
    /// Null on a settlement without them, where <see cref="Listed"/> is the key already.
    /// </summary>
    public string? Sides { get; init; }

    /// <summary>
    /// Any further ids (not <see cref="Listed"/>, not <see cref="Counterpart"/>) on the Take side, EMPTY on every
    /// settlement without them.
    /// </summary>
    public IReadOnlyList<string> TakeAlso { get; init; } = Array.Empty<string>();

    /// <summary>Any further ids on the Set Aside side, EMPTY on every settlement without them.</summary>
    public IReadOnlyList<string> SetAsideAlso { get; init; } = Array.Empty<string>();

    /// <summary>The signature over <see cref="SignedContent"/>, null until it is signed.</summary>
    public string? Signature { get; init; }

    /// <summary>
    /// Exactly what <see cref="Signature"/> signs, one detail per line so none can be moved without changing the
    /// string: the ids, what the judgement was made about (<see cref="Sides"/>), which side is taken,
    /// <see cref="TakeAlso"/>, <see cref="SetAsideAlso"/> (sorted, so the same judgement is the same bytes whatever
    /// order the ids were listed in), which judgement this is (its <see cref="Id"/>), when, by whom.
    /// </summary>
    public string SignedContent()
    {
        // Sorting ordinally keeps the signed text the same whatever order the extra ids were
        // listed in. For example, ["b","a"] and ["a","b"] both sign as "a,b".
        string takeAlso = string.Join(",", TakeAlso.Order(StringComparer.Ordinal));
        string setAsideAlso = string.Join(",", SetAsideAlso.Order(StringComparer.Ordinal));
        // The invariant culture keeps the round-trip "O" time identical on every register. Absent
        // Counterpart or Sides sign as "-", so a missing value still fills its own line. AdminName
        // and StationName are not signed.
        return string.Create(CultureInfo.InvariantCulture,
            $"user.dispute-settled v2\n{Listed}\n{Counterpart ?? "-"}\n{Sides ?? "-"}\n{(Take ? "take" : "keep")}\n"
            + $"{takeAlso}\n{setAsideAlso}\n{Id:D}\n{At:O}\n{AdminId}");
    }

    /// <summary>The two ids joined SORTED, so the same pair keys the same whatever order they were listed in.</summary>
    public static string SidesOf(string a, string b) =>
        string.CompareOrdinal(a, b) < 0 ? $"{a}+{b}" : $"{b}+{a}";

    /// <summary>
    /// What KEYS this settlement: <see cref="Listed"/> on its own, or <see cref="Sides"/> marked as an admins'
    /// settlement when several were settled together.
    /// </summary>
    public string Key => Sides is string sides ? "admins:" + sides : Listed;

    /// <summary>
    /// The ids this settlement TAKES: the sole taken one, if any, followed by <see cref="TakeAlso"/>.
    /// </summary>
    public IEnumerable<string> Taken => (Take ? Listed : Counterpart) is string sole ? TakeAlso.Prepend(sole) : TakeAlso;

    /// <summary>
    /// The ids this settlement SETS ASIDE: the one not taken, if any, followed by <see cref="SetAsideAlso"/>.
    /// </summary>
    public IEnumerable<string> SetAside => (Take ? Counterpart : Listed) is string sole ? SetAsideAlso.Prepend(sole) : SetAsideAlso;

    /// <summary>
    /// Only the id, the choice and the admin's name are shown, with none of the involved ids.
    /// </summary>
    public override string ToString() => $"UserDisputeSettlement {Id:D} {(Take ? "take" : "keep")} by {AdminName}";
}
