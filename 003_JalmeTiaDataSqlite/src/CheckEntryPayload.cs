namespace JalmeTia.Data.Sqlite;

using System.Text.Json;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;

/// <summary>
/// One check register entry on the wire — the JSON inside an
/// <c>evidence</c> line whose <c>kind</c> is <c>check.issued</c>,
/// <c>check.reprinted</c> or <c>check.voided</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>No <c>Order</c>.</b> The column duplicates the seal's <c>q</c>.
/// Reconstructing one rebuilds it from there, the same way
/// <see cref="HoldPayload"/> and <see cref="RefundPayload"/> do.
/// </para>
/// <para>
/// This payload carries every field of a register entry and no more — in
/// particular not <c>Range</c>, and not the previous entry's number. Those
/// are <i>derived</i>: a run's first number is its book's first number, and
/// every next one is the number before, and the reprint maths needs the last
/// <i>issued</i> number. Carrying either would invite a disagreement between
/// two copies of the same fact.
/// </para>
/// </remarks>
internal sealed record CheckEntryPayload(
    Guid Id,
    long Number,
    DateTimeOffset At,
    string StationName,
    Operator Operator,
    bool AdminPinEntered,
    string? DealerCode,
    string? Payee,
    decimal Amount,
    DateOnly? CheckDate,
    string? Memo,
    string? PaysFor,
    string? Month,
    string? Note,
    Guid? Run)
{
    /// <summary>The book it was cut from.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Book { get; init; }

    /// <summary>
    /// A void's witness list:
    /// <see cref="SeenPrints.Ids"/> verbatim. <c>null</c> on the other kinds.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? SeenPrints { get; init; }

    /// <summary>Line A's <c>kind</c> for this entry.</summary>
    public static string KindOf(CheckAction action) =>
        action switch
        {
            CheckAction.Issued => "check.issued",
            CheckAction.Reprinted => "check.reprinted",
            CheckAction.Voided => "check.voided",
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Unknown check action."),
        };

    /// <summary>
    /// Only the void carries a witness list — <c>Reprinted</c> is a
    /// different kind now and a reprint is not a custody transition.
    /// </summary>
    public static CheckEntryPayload From(CheckEntry e) =>
        new(
            e.Id,
            e.Number,
            e.By.At,
            PayloadJson.Scrub(e.By.StationName),
            PayloadJson.Scrub(e.By.Operator),
            e.By.AdminPinEntered,
            e.DealerCode,
            PayloadJson.ScrubOrNull(e.Payee),
            e.Amount,
            e.CheckDate,
            PayloadJson.ScrubOrNull(e.Memo),
            e.PaysFor,
            e.Month,
            PayloadJson.ScrubOrNull(e.Note),
            e.Run)
        {
            Book = e.Book is { } b && b != Guid.Empty ? b : null,
            SeenPrints = e.Action == CheckAction.Voided ? e.SeenPrints?.Ids : null,
        };

    /// <summary>Rebuilds the entry, wearing the <c>Order</c> the seal gave it.</summary>
    public CheckEntry ToEntry(string kind, EntryOrder order)
    {
        // Only the three check kinds map back to an action; any other kind means the line was
        // routed here by mistake, so reading stops with InvalidDataException rather than guessing
        // an action.
        var action = kind switch
        {
            "check.issued" => CheckAction.Issued,
            "check.reprinted" => CheckAction.Reprinted,
            "check.voided" => CheckAction.Voided,
            _ => throw new InvalidDataException($"{kind} is not a check register entry."),
        };

        // Book, SeenPrints and Order are restored from the payload's own values. A missing Book
        // stays null, because From never writes Guid.Empty. SeenPrints is wrapped again only when
        // the line carried one, which From allows only on a void.
        return new CheckEntry(
                Id,
                action,
                Number,
                new PostedBy(At, StationName, Operator, AdminPinEntered))
            {
                DealerCode = DealerCode,
                Payee = Payee,
                Amount = Amount,
                CheckDate = CheckDate,
                Memo = Memo,
                PaysFor = PaysFor,
                Month = Month,
                Note = Note,
                Run = Run,

                Book = Book,
                SeenPrints = SeenPrints is null ? null : new SeenPrints(SeenPrints),

                Order = order,
            };
    }
}
