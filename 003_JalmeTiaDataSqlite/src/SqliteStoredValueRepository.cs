using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Gift card (stored-value) adjustments, recorded as entries in the store log and read back as the
/// <c>stored_value_entry</c> projection rows — the same shape as <see cref="SqliteMovementRepository"/>.
/// A card brought into the system (<see cref="StoredValueAdjustment.BroughtIn"/>) may only open an
/// account that has no entries yet.
/// </summary>
public sealed class SqliteStoredValueRepository : IStoredValueRepository
{
    private readonly PosDatabase _db;

    /// <param name="db">The shared store database.</param>
    public SqliteStoredValueRepository(PosDatabase db) => _db = db;

    /// <inheritdoc />
    public IReadOnlyList<StoredValueAdjustment> Adjustments() => _db.Read(conn =>
    {
        using var command = conn.CreateCommand();
        command.CommandText =
            "SELECT payload, lamport, station, seq FROM entry " +
            "WHERE kind = $k AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq;";
        command.Parameters.AddWithValue("$k", "stored-value.adjusted");
        var list = new List<StoredValueAdjustment>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(PayloadJson.Read<StoredValueAdjustmentPayload>(reader.GetString(0))
                .ToAdjustment(new EntryOrder(reader.GetInt64(1), reader.GetInt32(2),
                    reader.GetInt64(3))));
        return list;
    });

    /// <inheritdoc />
    public void Adjust(StoredValueAdjustment adjustment)
    {
        ArgumentNullException.ThrowIfNull(adjustment);

        var payload = StoredValueAdjustmentPayload.From(adjustment);
        _db.Write(ctx =>
        {
            // The check and the append share one write, so no other adjustment can land between
            // them. Only a brought-in card is checked; ordinary adjustments may add to an account
            // with entries.
            if (adjustment.BroughtIn && ctx.Scalar(
                "SELECT 1 FROM stored_value_entry WHERE account_id = $acc " +
                "AND entry_id NOT IN (SELECT entry_id FROM unprojected) LIMIT 1;",
                ("$acc", adjustment.Account.AccountId)) is not null)
                throw new GiftCardActiveException(adjustment.Account);

            return ctx.Append("stored-value.adjusted",
                PayloadJson.Write(payload), payload.Schema);
        });
    }
}
