using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Sqlite;

/// <summary>One PIN change, as the report reads it.</summary>
/// <param name="EntryId">The log entry's id.</param>
/// <param name="Station">The device whose head carried it.</param>
/// <param name="At">The instant the entry was written, centre time.</param>
/// <param name="UserId">The login resolved from the hash.</param>
/// <param name="UserName">Its display name, which is what a report shows.</param>
/// <param name="Role">Who it was on.</param>
/// <param name="Shared">True when it was the shared admin PIN.</param>
/// <param name="Grant">The rule in force at the write; <c>null</c> when the entry carried none.</param>
/// <param name="Verdict">What the rule said.</param>
/// <param name="Why">The reason, when it did not pass.</param>
public sealed record PinResetRecord(
    Guid EntryId,
    int Station,
    DateTimeOffset At,
    string UserId,
    string UserName,
    UserRole Role,
    bool Shared,
    PinResetGrant? Grant,
    ChangeVerdict Verdict,
    string Why)
{
    /// <summary>The sentence a report prints for this change.</summary>
    public string Describe()
    {
        // The shared admin PIN is named on its own, without a user name or role.
        var who = Shared ? "the shared admin PIN" : $"{UserName} ({(Role == UserRole.Admin ? "admin" : "cashier")})";
        var kind = Role == UserRole.Admin ? "admin PIN" : "cashier PIN";
        // The reset sentence needs both an allowed verdict and a grant; an allowed change with no
        // grant falls to the refused sentence.
        return Verdict == ChangeVerdict.Approved && Grant is { } g
            ? $"{kind} reset by {g.Who} on {RegisterRecord.DefaultName(Station)}: {who}"
            : $"{(Role == UserRole.Admin ? "an" : "a")} {kind} change on {RegisterRecord.DefaultName(Station)} for {who} claims Lakeview's site's word and does not count here: {Why}";
    }
}
