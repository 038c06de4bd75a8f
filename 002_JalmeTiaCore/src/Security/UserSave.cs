using System;
using System.Collections.Generic;

using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Security;

/// <summary>
/// A save of somebody's login (a new one, a changed one, a self-service PIN reset) as a register-data change.
/// </summary>
/// <param name="Record">
/// The whole row as it is afterwards, with <see cref="RegisterUser.Proof"/> naming who wrote it down, if anyone.
/// </param>
public sealed record UserSave(
    string EntryId,
    EntryOrder Order,
    DateTimeOffset At,
    RegisterUser Record)
{
    /// <summary>
    /// Null when the record carries no proof.
    /// </summary>
    public IReadOnlyList<string>? MadeOn => Record.Proof?.MadeOn;

    public int Register => Order.Register;

    /// <summary>
    /// Who wrote this one down: the site on a self-service PIN reset, the admin's name (or id) on an admin's save,
    /// and null otherwise.
    /// </summary>
    public string? By => Record.Proof is { } proof
        ? proof.Kind switch { "site-pin-reset" => "GALBERIX's site", "admin" => proof.AdminName ?? proof.AdminId, _ => null }
        : null;
}
