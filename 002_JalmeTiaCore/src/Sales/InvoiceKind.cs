/*
 * Marks whether an invoice records a sale, a return or a void.
 */
namespace JalmeTia.Core.Sales;

public enum InvoiceKind
{
    Sale,
    Return,
    Void
}
