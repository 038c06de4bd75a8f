using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A sale keeps the invoice number it wrote when a second register imports a sale that
/// wrote the same number: the first sale received keeps it, and the
/// later one sets aside with the conflicts. That later sale is counted in no total, and
/// whoever carries out the sale that remains never knows there was a second. This raises
/// that knowledge as a notice.
/// <para>
/// The entry ids already noted are remembered (one local setting, NEVER the log: what
/// this computer showed somebody is not customer business data), and only those arriving
/// for the first time are raised.
/// </para>
/// </summary>
public sealed class InvoiceTwiceNotices
{
    public const string Setting = "invoices-twice-noted";

    private readonly Lock _gate = new();
    private readonly JalmeTia.Data.Sqlite.PosDatabase _db;
    private readonly Action<string> _record;

    /// <param name="record">
    /// Says what happened: raised once per conflict, on the thread that is importing.
    /// </param>
    public InvoiceTwiceNotices(JalmeTia.Data.Sqlite.PosDatabase db, Action<string> record)
    {
        _db = db;
        _record = record;
    }

    /// <summary>
    /// Every sale that wrote an invoice number twice: the invoice, the later sale's entry, and
    /// what it charged and when, so the notice can say something a cashier can act on.
    /// </summary>
    public IReadOnlyList<(string Invoice, LogEntry Entry, decimal Total, DateTimeOffset CompletedAt)> SetAside()
    {
        // Both loops run inside one read, so the held keys and the entries they name come from the
        // same connection.
        return _db.Read(conn =>
        {
            var held = new List<(string Invoice, string EntryId)>();
            foreach (var (key, entryId) in Held(conn))
            {
                // Held only returns keys matching "invoice-twice:%", so cutting the prefix's
                // length leaves just the invoice number.
                held.Add((key["invoice-twice:".Length..], entryId));
            }

            var notices = new List<(string, LogEntry, decimal, DateTimeOffset)>();
            foreach (var (invoice, entryId) in held)
            {
                var first = PosDatabase.ReadEntries(conn, null, "WHERE id = $id",
                    ("$id", entryId)).FirstOrDefault();
                // An entry that is not in the log here, or whose payload cannot be read,
                // is a sale this station never had.
                var sale = first is null
                    ? null
                    : PayloadCheck.ReadOrSkip<SalePayload>(first.Payload, "sale.completed");
                if (sale is not null)
                    notices.Add((invoice, first!, sale.Totals.Total, sale.CompletedAt));
            }
            return notices;
        });
    }

    /// <summary>Raise the notices that have not been raised before. Returns how many.</summary>
    public int Notice()
    {
        // Held under the gate so two imports cannot both read the noted set before either saves it
        // and raise the same notice twice.
        using var _ = _gate.EnterScope();

        var set = SetAside();
        if (set.Count == 0) return 0;

        // The noted ids are stored as one comma-separated setting; a missing setting is an empty
        // set.
        var noted = new HashSet<string>(
            (_db.LocalSetting(Setting) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);
        var count = 0;
        foreach (var (invoice, entry, total, at) in set)
        {
            // Ids are compared in "D" form, the same form they are saved in, so an id noted before
            // is skipped.
            if (!noted.Add(entry.Id.ToString("D"))) continue;
            _record(Describe(invoice, entry, total, at));
            count++;
        }

        // Saved even when nothing new was raised; sorting keeps the stored text stable for the
        // same set of ids.
        _db.SaveLocalSetting(Setting, string.Join(',', noted.Order(StringComparer.Ordinal)));
        return count;
    }

    /// <summary>
    /// The notice for one sale set aside for writing an invoice number twice: the invoice,
    /// the register, how much, when, and whom to call.
    /// </summary>
    public static string Describe(string invoice, LogEntry entry, decimal total, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return $"Invoice {invoice} written twice by Register {entry.Station}: its sale of "
            + $"{total.ToString("C", CultureInfo.InvariantCulture)} at "
            + $"{at.ToString("h:mm tt, d MMM", CultureInfo.InvariantCulture)} "
            + $"(Register {entry.Station} #{entry.Seq}) is set aside and counted in no total - "
            + $"the first sale numbered {invoice} keeps the number. That register's program is "
            + "broken or was tampered with: check its drawer and card slips, and call Sam Porter.";
    }

    /// <summary>
    /// Ordered by key then entry id so notices come out in a repeatable order.
    /// </summary>
    private static List<(string HeldKey, string EntryId)> Held(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT entry_id, held_key FROM unprojected WHERE held_key LIKE $p "
            + "ORDER BY held_key, entry_id;";
        cmd.Parameters.AddWithValue("$p", "invoice-twice:%");
        var list = new List<(string, string)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add((reader.GetString(1), reader.GetString(0)));
        return list;
    }
}
