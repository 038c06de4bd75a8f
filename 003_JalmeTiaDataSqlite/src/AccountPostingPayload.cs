/*
 * Converts dealer account postings and their lines to and from a JSON-serialisable record form.
 * From builds the payload, passing free text through PayloadJson.Scrub and the dealer code through
 * Dealer.NormaliseCode. ToPosting and ToLine rebuild the domain objects, so a round trip returns
 * the scrubbed and normalised values rather than the originals.
 */
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

// The stored JSON form of a dealer account posting and its lines.
sealed record AccountLinePayload(
    AccountLineKind Kind,
    decimal Amount,
    string Description,
    string? BoothCode,
    string? Month,
    decimal? MonthlyRent,
    TenderPayload? Tender,
    string? CheckNumber)
{
    /// <summary>
    /// Written only when set, so lines without a booth produce no BoothId property and read back as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? BoothId { get; init; }

    /// <summary>
    /// BoothId is not a positional parameter, so it is copied in the initializer; a null tender
    /// stays null.
    /// </summary>
    public static AccountLinePayload From(AccountLine line)
        => new(line.Kind, line.Amount, PayloadJson.Scrub(line.Description), line.BoothCode, line.Month,
               line.MonthlyRent, line.Tender is null ? null : TenderPayload.From(line.Tender),
               PayloadJson.ScrubOrNull(line.CheckNumber))
        { BoothId = line.BoothId };

    public AccountLine ToLine()
        => new(Kind, Amount, Description)
        {
            BoothId = BoothId, BoothCode = BoothCode, Month = Month, MonthlyRent = MonthlyRent,
            Tender = Tender?.ToTender(), CheckNumber = CheckNumber,
        };
}

/// <summary>
/// The poster's details are stored flattened as At, StationName, Operator and AdminPinEntered, and
/// ToPosting regroups them into a PostedBy.
/// </summary>
sealed record AccountPostingPayload(
    Guid Id, string DealerCode, DateOnly On, DateTimeOffset At, string StationName,
    Operator Operator, bool AdminPinEntered, string? Note,
    IReadOnlyList<AccountLinePayload> Lines, string? Key, Guid? Reverses,
    SettlementFacts? Settlement)
{
    // 4 when any line is a match negation, 3 when a tender ran on a separate
    // machine, otherwise 2.
    public int Schema => Lines.Any(l => l.Kind == AccountLineKind.MatchNegation) ? 4
        : Lines.Any(l => l.Tender?.SeparateMachine == true) ? 3 : 2;

    public static AccountPostingPayload From(AccountPosting p) => new(
        p.Id, Dealer.NormaliseCode(p.DealerCode), p.On,
        p.By.At, PayloadJson.Scrub(p.By.StationName), PayloadJson.Scrub(p.By.Operator),
        p.By.AdminPinEntered, PayloadJson.ScrubOrNull(p.Note),
        [.. p.Lines.Select(AccountLinePayload.From)],
        p.Key, p.Reverses, p.Settlement);

    public AccountPosting ToPosting(EntryOrder order) => new(
        Id, DealerCode, On, new PostedBy(At, StationName, Operator, AdminPinEntered), Note,
        [.. Lines.Select(l => l.ToLine())])
    {
        // Entry order is not part of the payload, so the caller supplies it when rebuilding.
        Key = Key, Reverses = Reverses, Settlement = Settlement, Order = order,
    };
}
