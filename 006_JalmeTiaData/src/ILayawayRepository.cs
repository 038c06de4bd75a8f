/*
 * Layaway history kept as three lists: openings, payments and cancellations. An opening is stored
 * with its deposit payment. One Cancel takes a plan that, given a Layaway, returns the
 * cancellation with an optional refund and stored-value credit, which Cancel returns too.
 */
using JalmeTia.Core.Layaways;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data;

public interface ILayawayRepository
{
    IReadOnlyList<LayawayOpened> Opened();

    IReadOnlyList<LayawayPayment> Payments();

    IReadOnlyList<LayawayCancelled> Cancellations();

    void Open(LayawayOpened opened, LayawayPayment deposit);

    void Pay(LayawayPayment payment);

    (LayawayCancelled Cancelled, LayawayPayment? Refund, StoredValueAdjustment? Credit) Cancel(
        Guid layawayId,
        Func<Layaway, (LayawayCancelled Cancelled, LayawayPayment? Refund, StoredValueAdjustment? Credit)> plan);

    void Cancel(LayawayCancelled cancelled, LayawayPayment refund);
}
