namespace JalmeTia.Data.Sqlite;

using System.Text.Json;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

/// <summary>
/// One commission rate change on the wire — the JSON inside an
/// <c>evidence</c> line whose <c>kind</c> is
/// <c>dealer.commission.changed</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>No <c>Order</c>.</b> The column duplicates the seal's <c>q</c>.
/// </para>
/// <para>
/// <c>Starts</c> travels as <c>yyyy-MM</c>, the way every other month on
/// the wire does — one parse, one invariant.
/// </para>
/// </remarks>
internal sealed record CommissionChangePayload(
    Guid Id,
    string? DealerCode,
    decimal? FromPercent,
    decimal? ToPercent,
    string Starts,
    DateTimeOffset At,
    string StationName,
    Operator Operator,
    bool AdminPinEntered)
{
    /// <summary>
    /// Omitted unless the vendor part moved (X2) — the record is <c>null</c>
    /// then, and the two percents above still say what they always said.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? FromPerDealer { get; init; }

    /// <summary>
    /// Like FromPerDealer, this is left out of the JSON when null, so a change that did not move
    /// the vendor part writes neither flag and reads back with both null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? ToPerDealer { get; init; }

    /// <summary>
    /// DealerCode is null when the change is not tied to one dealer; otherwise it is trimmed and
    /// upper-cased on the way out. Starts is written with BillingMonth's ToString and read back
    /// with BillingMonth.Parse, so the two must keep producing and accepting the same format.
    /// </summary>
    public static CommissionChangePayload From(CommissionChange c) =>
        new(
            c.Id,
            // Already upper-cased at the boundary; normalised again here defensively, to NormaliseCode's own
            // rule — trim and upper-case — never to Parse's ("DLR" + digits).
            c.DealerCode is { } d ? Dealer.NormaliseCode(d) : null,
            c.FromPercent,
            c.ToPercent,
            c.Starts.ToString(),
            c.By.At,
            PayloadJson.Scrub(c.By.StationName),
            PayloadJson.Scrub(c.By.Operator),
            c.By.AdminPinEntered)
        {
            // The per-dealer flags are copied without translation; null and false are different
            // values here and must both survive the round trip.
            FromPerDealer = c.FromPerDealer,
            ToPerDealer = c.ToPerDealer,
        };

    /// <summary>Rebuilds the change, wearing the <c>Order</c> the seal gave it.</summary>
    public CommissionChange ToChange(EntryOrder order) =>
        new(
                Id,
                DealerCode,
                FromPercent,
                ToPercent,
                BillingMonth.Parse(Starts),
                new PostedBy(At, StationName, Operator, AdminPinEntered))
            {
                FromPerDealer = FromPerDealer,
                ToPerDealer = ToPerDealer,
                Order = order,
            };
}
