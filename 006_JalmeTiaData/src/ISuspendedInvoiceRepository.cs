/*
 * Suspend parks an invoice with a description and time, Recall takes one back by id, and Changed
 * signals updates.
 */
using JalmeTia.Core.Sales;

namespace JalmeTia.Data;

public interface ISuspendedInvoiceRepository
{
    SuspendedInvoice Suspend(Invoice invoice, string description, DateTimeOffset at);

    IReadOnlyList<SuspendedInvoice> List();

    Invoice Recall(Guid id);

    event EventHandler? Changed;
}
