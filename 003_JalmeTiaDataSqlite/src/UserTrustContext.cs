namespace JalmeTia.Data.Sqlite;

using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

/// <summary>Everything the pure trust check needs beyond the two entries.</summary>
public sealed record UserTrustContext(
    Func<string, RegisterUser?> UserBefore, Func<string, RegisterUser?> UserNow,
    Func<IReadOnlyList<RegisterUser>> AllBefore, Func<IReadOnlyList<RegisterUser>> AllNow,
    RegisterList List, SiteTrust Site, EntryOrder? RuleFrom, bool InRollBack,
    Func<string, bool> GrantUsedBefore, Func<string, (string Owner, string Signer, EntryOrder Order, int CurrentCount)> Standing,
    Func<string, EntryOrder, bool> SameWriterBetween, Func<string, bool> SignatureUsed,
    Func<Guid, RegisterUser, bool> SourceHeld)
{
    /// <summary>Staff rule cards use the same checker with a restricted role policy.</summary>
    public Func<string, IReadOnlyList<string>, RegisterUser?> MadeOn { get; init; } = static (_, _) => null;

    /// <summary>The private keys a checked staff rule card is advertised for.</summary>
    public Func<string, IReadOnlyList<string>> KeysOf { get; init; } = static _ => [];
}
