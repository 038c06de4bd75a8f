/*
 * Records a layaway cancellation's policy, fee, store-credit amount, note and poster, and derives
 * the business day it counts on.
 */
using System;
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
namespace JalmeTia.Core.Layaways;
public sealed record LayawayCancelled(Guid Id, Guid LayawayId, LayawayCancelPolicy Policy, decimal Fee,
    decimal ToStoreCredit, string Note, PostedBy By)
{
    [JsonIgnore] public EntryOrder? Origin { get; init; }
    [JsonIgnore] public DateOnly? CountsOn { get; init; }
    /// <summary>
    /// Uses CountsOn when set; otherwise derives the day from By.At through BusinessDate.Of.
    /// </summary>
    public DateOnly Day => CountsOn ?? BusinessDate.Of(By.At);
}
