using System.Text.Json.Serialization;

namespace JalmeTia.Core.Email;

/// <summary>
/// The shop's mail: the accounts it goes out from and the reports sent by themselves.
/// </summary>
public sealed record EmailSettings
{
    /// <summary>No accounts, and no report sent by itself.</summary>
    public static EmailSettings Default { get; } = new();

    /// <summary>The shop's account and the people's own, in the order they were saved.</summary>
    public IReadOnlyList<MailAccount> Accounts { get; init; } = Array.Empty<MailAccount>();

    /// <summary>The End of Day report, sent when a day is closed.</summary>
    public AutomaticReport EndOfDay { get; init; } = new();

    /// <summary>The period summary, sent when a month is done.</summary>
    public AutomaticReport PeriodSummary { get; init; } = new();

    /// <summary>The shop's own account (the one with no user), or <c>null</c>.</summary>
    [JsonIgnore]
    public MailAccount? Shop => Accounts.FirstOrDefault(a => a.UserId is null);

    /// <summary>
    /// The account what <paramref name="userId"/> sends goes out from: their own when they have
    /// one, else the shop's; <c>null</c> when there is neither.
    /// </summary>
    public MailAccount? For(string? userId) =>
        (userId is null ? null : Accounts.FirstOrDefault(a => a.UserId == userId)) ?? Shop;

    /// <summary>What is wrong with these settings, or <c>null</c> when they can be saved.</summary>
    public string? Problem() =>
        Accounts.Select(a => a.Problem()).FirstOrDefault(p => p is not null)
        ?? EndOfDay.Problem("End of Day by email")
        ?? PeriodSummary.Problem("The period summary by email");
}
