namespace JalmeTia.Core.Security;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An account left standing two ways on two registers. <see cref="Stands"/> is the
/// judgement as it stands; <see cref="Holds"/> is the saved side the two joined on.
/// </summary>
/// <param name="UserId">The account the named field was left standing apart on.</param>
/// <param name="Field">
/// Which of the account's fields the two registers left saved differently; <see cref="UserApartWords.Row"/> names it for display.
/// </param>
public sealed record UserApart(
    string UserId,
    UserApartField Field,
    RegisterUser Stands,
    UserApartSide Holds,
    IReadOnlyList<UserApartSide> Others,
    int Weight,
    Guid Version);

/// <summary>The one saved side of a left-apart account - the record and the head it was saved as.</summary>
public sealed record UserApartSide(UserSave Save, RegisterUser MadeOn)
{
    /// <summary>
    /// The lost account's administrator mark was deliberately left standing by two saves on
    /// two registers: turning them off or making a cashier of them would have left no admin,
    /// and the register left the choice for the head to make.
    /// </summary>
    public bool StandsOnRefused { get; init; }
}

/// <summary>Plain words, spoken once, for the join of an account the registers left standing apart.</summary>
public static class UserApartWords
{
    /// <summary>Where an account's judgement is settled back together - its page's own door.</summary>
    public const string Where = "Settings > Registers, Alt-C";

    /// <summary>Describes what an account is doing to the till - the first half of an apart row.</summary>
    ///
    /// <param name="user">The account, as its record stood.</param>
    /// <returns>The standing description.</returns>
    public static string Standing(RegisterUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Being turned off outranks role, so an inactive admin reads "turned off", not "an admin".
        return user.Active
            ? user.Role switch
            {
                UserRole.Admin => "an admin",
                var _ => "a cashier",
            }
            : "turned off";
    }

    /// <summary>Describes what one saved side of an account's record did to it.</summary>
    ///
    /// <param name="side">The side to describe.</param>
    /// <returns>The description.</returns>
    public static string Did(UserApartSide side)
    {
        ArgumentNullException.ThrowIfNull(side);
        RegisterUser record = side.Save.Record;
        RegisterUser? prior = side.MadeOn;
        // No prior head means this save created the account, so it reads as an addition or, for a
        // shared record, as set.
        if (prior is null)
        {
            // A new non-shared account turned off at creation gets ", turned off" appended after
            // its role.
            return record.IsShared
                ? "set"
                : "added as " + (record.Role == UserRole.Admin ? "an admin" : "a cashier") + (record.Active ? string.Empty : ", turned off");
        }

        // Changes are listed in a fixed order, standing, then role, then PIN, so a save that
        // turned an admin off and made a cashier reads "turned off, made a cashier".
        List<string> changes = [];
        if (prior.Active != record.Active)
        {
            changes.Add(record.Active ? "turned back on" : "turned off");
        }

        if (prior.Role != record.Role)
        {
            changes.Add(record.Role == UserRole.Admin ? "made an admin" : "made a cashier");
        }

        // Ordinal comparison, so a PIN that differs only in case or culture-sensitive form still
        // counts as changed; on a shared record the change reads "set again" instead of naming a
        // PIN.
        if (!string.Equals(prior.Pin, record.Pin, StringComparison.Ordinal))
        {
            changes.Add(record.IsShared ? "set again" : "given a new PIN");
        }

        // A save that touched neither standing, role nor PIN still describes itself, so a side
        // never reads as empty text.
        return changes.Count == 0 ? "kept as they were" : string.Join(", ", changes);
    }

    /// <summary>
    /// Speaks one left-apart account's plain words. Names the join only - settling it back
    /// together happens where that account's side is opened.
    /// </summary>
    ///
    /// <param name="apart">The account to speak about.</param>
    /// <returns>The row's text.</returns>
    public static string Row(UserApart apart)
    {
        ArgumentNullException.ThrowIfNull(apart);
        // Name and last-admin rows carry their own words; every other field falls through to the
        // account's current standing, so a new field value still yields a row.
        return apart.Field switch
        {
            UserApartField.Name => "renamed on two registers apart: an admin decides which name (" + Where + ")",
            UserApartField.LastAdmin => "still an admin - turning them off or making them a cashier would have left no admin: an admin decides (" + Where + ")",
            var _ => "changed on two registers apart: " + Standing(apart.Stands) + " until an admin decides (" + Where + ")",
        };
    }
}
