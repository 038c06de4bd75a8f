using JalmeTia.Core.Layaways;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The shared end-of-day <b>layaway table</b> — shaped like
/// <see cref="SampleEvents"/>. The layaway rows are EVENTS (opened / payment /
/// cancelled), exactly as they will be on the wire, so you send this lane
/// verbatim with the same filter + promotion, and each register sums it with
/// <c>LaywayFold.On(…).SummaryOf(op)</c>.
/// </summary>
public sealed record SampleLayaways(
    IReadOnlyList<LayawayOpened> Opened,
    IReadOnlyList<LayawayPayment> Payments,
    IReadOnlyList<LayawayCancelled> Cancellations);
