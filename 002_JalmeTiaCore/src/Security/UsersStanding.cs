namespace JalmeTia.Core.Security;

using System;
using System.Collections.Generic;

/// <summary>
/// One account and its standing - the view each register decides from.
/// </summary>
/// <param name="Record">The account's record, resolved last-writer-wins.</param>
/// <param name="Head">The one head whose save won.</param>
/// <param name="Frontier">Every distinct head that wrote the account.</param>
/// <param name="Version">The register's running cells for the account.</param>
public sealed record UserStanding(RegisterUser Record, string Head, IReadOnlyList<string> Frontier, Guid Version)
{
    /// <summary>
    /// A later state this build does not read, because a later build wrote it.
    /// </summary>
    public bool Worked { get; init; }
}

/// <summary>
/// The two read models together - every account as one head sees them, and the ones the
/// registers left standing apart.
/// </summary>
/// <param name="Users">Each account, resolved last-writer-wins.</param>
/// <param name="Apart">
/// The accounts left standing two ways on two registers: each names the field the two
/// registers saved differently and where the records stand judged against each other.
/// </param>
public sealed record UsersStanding(IReadOnlyList<UserStanding> Users, IReadOnlyList<UserApart> Apart);
