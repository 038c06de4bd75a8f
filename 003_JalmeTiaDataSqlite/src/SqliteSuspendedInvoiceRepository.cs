using System.Globalization;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Parked in-progress invoices, owned by this register alone.
///
/// <para>A parked invoice is work being held, not something that happened at the store: it is not
/// a sale, so it is not entered in the transaction log, is not signed with the station's key, and
/// does not replicate. It lives in a local table and disappears when the invoice is recalled.</para>
///
/// <para>This is not just another kind of log entry because the row is deleted on recall —
/// a log is append-only, and a log entry cannot be taken back without writing a correction,
/// which would make a parked invoice look like a sale someone reversed.</para>
/// </summary>
public sealed class SqliteSuspendedInvoiceRepository : ISuspendedInvoiceRepository
{
    private readonly PosDatabase _db;

    /// <param name="db">The shared store database holding the table.</param>
    public SqliteSuspendedInvoiceRepository(PosDatabase db) => _db = db;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public SuspendedInvoice Suspend(Invoice invoice, string description, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // An empty invoice is refused, so every parked row holds at least something to recall.
        if (invoice.IsEmpty)
            throw new InvalidOperationException("There is nothing on this invoice to save.");

        var parked = new SuspendedInvoice(
            Guid.NewGuid(),
            string.IsNullOrWhiteSpace(description) ? "(no description)" : PayloadJson.Scrub(description.Trim()),
            at,
            invoice);

        _db.Write(ctx => ctx.Exec(
            "INSERT INTO suspended_invoice (id, description, suspended_at, invoice) " +
            "VALUES ($id, $d, $at, $inv);",
            ("$id", parked.Id.ToString("D")),
            ("$d", parked.Description),
            ("$at", at.ToString("o", CultureInfo.InvariantCulture)),
            ("$inv", PayloadJson.Write(ParkedInvoicePayload.From(invoice)))));

        // Raised only after the write has returned, so listeners re-reading the list see the new
        // row.
        Changed?.Invoke(this, EventArgs.Empty);
        return parked;
    }

    /// <inheritdoc />
    public IReadOnlyList<SuspendedInvoice> List() => _db.Read(conn =>
    {
        using var command = conn.CreateCommand();
        // rowid order is insertion order, so the list shows the oldest parked invoice first.
        command.CommandText =
            "SELECT id, description, suspended_at, invoice FROM suspended_invoice ORDER BY rowid;";
        var list = new List<SuspendedInvoice>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(new SuspendedInvoice(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                DateTimeOffset.ParseExact(reader.GetString(2), "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                PayloadJson.Read<ParkedInvoicePayload>(reader.GetString(3)).ToInvoice()));
        return list;
    });

    /// <inheritdoc />
    public Invoice? Recall(Guid id)
    {
        // DELETE ... RETURNING removes and reads the row in one write, so two recalls of the same
        // id cannot both get the invoice.
        var text = _db.Write(ctx => ctx.Scalar(
            "DELETE FROM suspended_invoice WHERE id = $id RETURNING invoice;",
            ("$id", id.ToString("D"))) as string);

        // Changed is raised only when a row was actually removed.
        if (text is null) return null; // already gone

        Changed?.Invoke(this, EventArgs.Empty);
        return PayloadJson.Read<ParkedInvoicePayload>(text).ToInvoice();
    }
}
