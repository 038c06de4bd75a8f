using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Checks;

/// <summary>One physical check sheet, ready to be drawn (§10.3).</summary>
/// <param name="Number">The printer's serial, 201 and up, never reused.</param>
/// <param name="Date">The day of the check, the settlement's date, the book's day.</param>
/// <param name="DealerCode">The payee's number, as on the mall's cheques.</param>
/// <param name="Payee">The name on the line, capitalized as the dealer is listed.</param>
/// <param name="Amount">What the cheque is for, two decimals, whole pence.</param>
/// <param name="Memo">The printed reference: "#9  Week from   1 to  7 June".</param>
/// <param name="Statement">Who signs the face, under what title.</param>
public sealed record PrintedCheck(
    long Number,
    DateOnly Date,
    string DealerCode,
    string Payee,
    decimal Amount,
    string Memo,
    CheckStatement Statement)
{
    /// <summary>
    /// The dealer's address block, below the name: the postal case of the address record
    /// (§5.4). Empty when the dealer's file name does not match: the cheque carries no
    /// address line rather than a wrong one.
    /// </summary>
    public IReadOnlyList<string> Address { get; init; } = [];
}

/// <summary>One live dealer settlement, taken for making checks (§10.5). Zero-sum
/// settlements do not come here: a settled dealer gets no cheque.</summary>
/// <param name="Row">The settlement row: its Check column holds the figure.</param>
/// <param name="PaysFor">What the check pays, "Week from 1 June": the posting ties
/// back to exactly this text.</param>
/// <param name="Number">The check already printed for this row, if any: QN marks re-issue
/// on that number rather than a fresh one (§10.3, §10.5).</param>
public sealed record CheckDue(
    DealerSettlement Row,
    string PaysFor,
    long? Number)
{
    /// <summary>The draft the row was made on, the one to void if it is redone
    /// (§10.2, §10.5): null when the settlement is no longer open.</summary>
    public Guid? Book { get; init; }

    /// <summary>What printing this row is worth: the figure of its Check column.</summary>
    public decimal Amount => Row.Check;

    /// <summary>Whether the row's check is already printed: it has a <see cref="Number"/>.</summary>
    public bool Printed => Number is not null;
}

/// <summary>
/// Everything above the rows that a check run needs, assembled once: who is posting,
/// for which store and day, the dealers' address source, and the control's name source.
/// </summary>
/// <param name="By">The operator and the day: <see cref="PostedBy.Day"/> is the check
/// date.</param>
/// <param name="StoreName">This installation's coded name, which opens the statement.</param>
/// <param name="NewId">Mints control names for the written Z-page and the check-run
/// control doc; the seam is what keeps runs repeatable under test.</param>
public sealed record CheckContext(
    PostedBy By,
    string StoreName,
    Func<Guid> NewId)
{
    /// <summary>The live service's postal address for a dealer name, pin and
    /// city on one line: null, the default, prints no address, which is wrong for real use
    /// and comfortable under test.</summary>
    public Func<string, IReadOnlyList<string>>? AddressOf { get; init; }

    /// <summary>The day's checks go out on the day's paper.</summary>
    public DateOnly CheckDate => By.Day;
    /// <summary>
    /// The book to write to: left empty makes a new draft (§10.5); set once a first strip has
    /// taken it, so the next places strip into the same book (§10.6).
    /// </summary>
    public Guid Book { get; init; }
}

/// <summary>What the run decided and printed (§10.5, §10.3).</summary>
/// <param name="Entries">Every decision the run made, in cheque-number order: cut,
/// voided (a draft a reprint redid, §10.3), or skipped (§10.8).</param>
/// <param name="ToPrint">The cut entries, printer-shaped, in the same order.</param>
public sealed record CheckPlan(
    IReadOnlyList<CheckEntry> Entries,
    IReadOnlyList<PrintedCheck> ToPrint)
{
    /// <summary>
    /// How the numbers read back, for the control document: "no check", "check N", or
    /// "checks N to M". The run is contiguous by construction (§10.7).
    /// </summary>
    public string NumbersText => ToPrint.Count switch
    {
        0 => "no check",
        1 => $"check {ToPrint[0].Number}",
        _ => $"checks {ToPrint[0].Number} to {ToPrint[^1].Number}",
    };

    /// <summary>What the written out checks are worth.</summary>
    public decimal Total => ToPrint.Sum(c => c.Amount);

    /// <summary>The numbers this run discarded: a draft a reprint redid, voided, still
    /// on the row and still in the book, and printed afresh (§10.3).</summary>
    public IReadOnlyList<long> Voided =>
        [.. Entries.Where(e => e.Action == CheckAction.Voided).Select(e => e.Number)];

    /// <summary>
    /// Checks the operator has to ask for, on a confirmed re-issue (§10.8): none at POS,
    /// which prints them itself (§10.6).
    /// </summary>
    public IReadOnlyList<string> Held { get; init; } = [];
}
