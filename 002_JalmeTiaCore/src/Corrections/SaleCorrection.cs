using System.Globalization;
using System.Text.Json.Serialization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;


namespace JalmeTia.Core.Corrections;

/// <summary>
/// A correction made after a sale was completed: the dealer on a line moved
/// (<see cref="CorrectionKind.ReassignDealer"/>), or a detail was fixed
/// (<see cref="CorrectionKind.EditDetails"/>).
/// </summary>
/// <remarks>
/// A sale whose details have been edited is printed under its number with
/// "E" added - 101546E for the edited copy of 101546. The original stays as
/// it was: what was printed is what was sold.
/// </remarks>
public sealed record SaleCorrection(
    Guid Id,
    CorrectionKind Kind,
    InvoiceNumber Invoice,
    Guid LineId,
    string FromDealer,
    string ToDealer,
    DateOnly LandsOn,
    DateTimeOffset RecordedAt,
    string StationName,
    Operator Operator,
    string Reason)
{
    /// <summary>
    /// Counted after trimming the reason.
    /// </summary>
    public const int MinimumReasonLength = 3;

    /// <summary>The Manager did this under their PIN, not their own login.</summary>
    public bool AdminPinEntered { get; init; }

    /// <summary>What was fixed, for <see cref="CorrectionKind.EditDetails"/>.</summary>
    public SaleDetail? Detail { get; init; }

    /// <summary>What it said, for <see cref="CorrectionKind.EditDetails"/> -
    /// the description, the text there, or the inventory number.</summary>
    public string? FromText { get; init; }

    /// <summary>What it says now, for <see cref="CorrectionKind.EditDetails"/>.</summary>
    public string? ToText { get; init; }

    /// <summary>
    /// The day the line stood under before this correction moved it. Not stored.
    /// </summary>
    [JsonIgnore]
    public DateOnly? MovedFrom { get; init; }

    /// <summary>
    /// Whether the correction was held back on the line's day. Not stored.
    /// </summary>
    [JsonIgnore]
    public bool HeldBack { get; init; }

    /// <summary>Who did it, as it reads on the list and in the audit entry.</summary>
    public string MadeBy =>
        (Operator.Kind == OperatorKind.Cashier ? " by " + Operator.Name : string.Empty)
        + (AdminPinEntered ? " (admin PIN)" : string.Empty);

    /// <summary>The day it was recorded, on the business clock.</summary>
    public DateOnly RecordedOn => BusinessDate.Of(RecordedAt);

    /// <summary>Whether the dealer is changed on an earlier day than the one on the receipt.</summary>
    public bool IsBackdated => LandsOn < RecordedOn;

    /// <summary>
    /// Edits read under the "E" number. Reassignments read under the plain number with the landing
    /// day. The date is formatted with invariant culture, so month names stay the same on any
    /// machine.
    /// </summary>
    public string Summary => Kind == CorrectionKind.EditDetails
            ? $"{Invoice}E: {Name(Detail)} \"{FromText}\" -> \"{ToText}\""
            : string.Create(CultureInfo.InvariantCulture,
                $"{Invoice}: {FromDealer} -> {ToDealer}, lands {LandsOn:dd MMM yyyy}{(IsBackdated ? " (backdated)" : string.Empty)}");

    /// <summary>
    /// Any detail not listed, including null, reads as "description".
    /// </summary>
    public static string Name(SaleDetail? detail) => detail switch
    {
        SaleDetail.DealerField => "Dealer field",
        SaleDetail.InventoryNumber => "Inventory #",
        SaleDetail.Type => "Type",
        _ => "description",
    };

    /// <summary>
    /// The layout the corrected copy of the receipt is printed in: 1 for a
    /// dealer reassignment, 2 for an edited description or Type, 3 where the
    /// dealer field or inventory number is edited.
    /// </summary>
    public int Schema => Kind == CorrectionKind.EditDetails
        ? Detail is SaleDetail.DealerField or SaleDetail.InventoryNumber ? 3 : 2
        : 1;

    /// <summary>
    /// What is wrong with reassigning a line, or null when it can be done.
    /// </summary>
    public static string? ReassignProblem(
        CompletedSale sale, Guid lineId, string currentDealer, Dealer? toDealer, string? reason)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // Returns are refused first: their lines follow the sale they came from.
        if (sale.IsReturn)
        {
            return "A return is not corrected on its own; correct the sale it came from and its returns follow.";
        }
        // The line id must be on this very sale. Lines of another sale are refused even when they
        // share a dealer.
        if (sale.Lines.All(l => l.Id != lineId))
        {
            return "That line is not on this sale.";
        }
        if (toDealer == null)
        {
            return "Choose a vendor on file.";
        }
        // The current dealer is compared with the dealer's own code comparer rather than plain
        // equality, so a form of the same code that the comparer accepts counts as no move.
        if (Dealer.CodeComparer.Equals(toDealer.Code, currentDealer))
        {
            return $"The line already belongs to {toDealer!.Code}.";
        }
        // The reason is measured after trimming, so "  ok  " (2 characters) is refused and "oak"
        // (3) is accepted.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < MinimumReasonLength)
        {
            return "Say why - the reason is kept with the correction.";
        }
        return null;
    }

    /// <summary>
    /// Moves a line's commission from one dealer to another. <paramref name="backdate"/>
    /// puts the figures back on the day the line was sold; otherwise they are
    /// on the day the correction is entered.
    /// </summary>
    public static SaleCorrection ReassignDealer(
        CompletedSale sale, Guid lineId, string currentDealer, Dealer toDealer,
        bool backdate, string? reason, DateTimeOffset at, string stationName,
        AuthorizationResult authorized)
    {
        ArgumentNullException.ThrowIfNull(authorized);
        // Authorization is checked before the correction itself, so a refused operator gets the
        // refusal text rather than a validation message.
        if (!authorized.Granted)
        {
            throw new InvalidOperationException(authorized.Refusal ?? "Not allowed.");
        }
        var problem = ReassignProblem(sale, lineId, currentDealer, toDealer, reason);
        if (problem != null)
        {
            throw new ArgumentException(problem);
        }

        // Taken from the business clock, not the calendar date of at. Without backdate, the move
        // lands on this day, and IsBackdated then stays false.
        var recordedOn = BusinessDate.Of(at);
        return new SaleCorrection(
            Guid.NewGuid(), CorrectionKind.ReassignDealer, sale.Number, lineId,
            Dealer.NormaliseCode(currentDealer), toDealer.Code,
            backdate ? sale.Day : recordedOn, at, stationName, authorized.Operator,
            reason!.Trim())
        {
            AdminPinEntered = authorized.AdminPinEntered,
        };
    }

    /// <summary>The dealer that owns a line on a date - its own, or the last
    /// dealer a correction moved it to.</summary>
    public static string DealerOf(
        InvoiceLine line, IEnumerable<SaleCorrection> corrections, DateTimeOffset? asOf = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(corrections);
        // Only reassignments recorded up to asOf count, and the latest by RecordedAt wins. With no
        // such correction, or none at all, the line's own dealer code is returned. Ties on
        // RecordedAt keep their input order, since OrderBy is stable.
        return corrections
            .Where(c => c.Kind == CorrectionKind.ReassignDealer
                && c.LineId == line.Id
                && (asOf == null || c.RecordedAt <= asOf))
            .OrderBy(c => c.RecordedAt)
            .LastOrDefault()?.ToDealer
            ?? line.DealerCode;
    }

    /// <summary>
    /// What is wrong with fixing a part of a line, or null when it can be
    /// done. The object of it - the Type, inventory number, dealer field or
    /// description - is answered by the caller; here it is only normalised.
    /// </summary>
    public static string? EditProblem(
        CompletedSale sale, Guid lineId, SaleDetail detail, string? current, string? text)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.IsReturn)
        {
            return "A return is not edited on its own; edit the sale it came from.";
        }
        if (sale.Lines.All(l => l.Id != lineId))
        {
            return "That line is not on this sale.";
        }
        var to = Normalise(detail, text);
        // Only the description must keep some text. Blank or whitespace normalises to null and is
        // refused.
        if (detail == SaleDetail.Description && to == null)
        {
            return "A description is needed.";
        }
        // The limits apply to the trimmed text: 40 characters for the dealer field, 20 for the
        // inventory number. A cleared value (null) passes.
        if (detail == SaleDetail.DealerField
            && to != null && to.Length > 40)
        {
            return $"The Dealer field holds at most {40} characters.";
        }
        if (detail == SaleDetail.InventoryNumber
            && to != null && to.Length > 20)
        {
            return $"The Inventory # holds at most {20} characters.";
        }
        // The Type is not handled here: a line's Type belongs to a Tax Code,
        // and the tax charged never changes - what can be changed is only to a
        // type taxed the same (TypeProblem, EditType).
        if (detail == SaleDetail.Type)
        {
            return "A Type is changed only to one with the same Tax Code"
                + " - through the item types on file (SaleCorrection.TypeProblem).";
        }
        // Compared after normalising, so "Lamp " against "Lamp", or blank against null, counts as
        // no change. For the dealer field and inventory number, a blank entry clears the value to
        // null.
        return !Differs(detail, current, text) ? "Nothing has changed." : null;
    }

    /// <summary>
    /// The Tax Code a line is charged under now: the one its taxed total
    /// carries, else the line's own, else the default.
    /// </summary>
    public static string TaxCodeOf(
        CompletedSale sale, InvoiceLine line, string defaultCategoryId)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(line);
        // A category id on the taxed total wins only when it is non-empty. An empty string falls
        // through to the line's own id, and then to the default.
        return sale.Totals.TaxDetail.Line(line.Id)?.CategoryId is { Length: > 0 } categoryId
            ? categoryId
            : line.TaxCategoryId ?? defaultCategoryId;
    }

    /// <summary>
    /// What is wrong with changing a line to another Type, or null when it can
    /// be done. <paramref name="typed"/> is what the Type box holds;
    /// <paramref name="newType"/> is what it made of it, null where it made nothing.
    /// </summary>
    public static string? TypeProblem(
        CompletedSale sale, Guid lineId, string? currentType, string? typed,
        ItemType? newType, string defaultCategoryId)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.IsReturn)
        {
            return "A return is not edited on its own; edit the sale it came from.";
        }
        if (sale.Lines.FirstOrDefault(l => l.Id == lineId) is not { } line)
        {
            return "That line is not on this sale.";
        }
        if (string.IsNullOrWhiteSpace(typed))
        {
            return "Type the new Type - F3 lists them."
                + " A line's Type can be changed, not taken off.";
        }
        if (newType == null)
        {
            // The typed text is shown trimmed and upper-cased, in the form a Type code is
            // normalised to.
            return $"There is no item type {typed.Trim().ToUpperInvariant()}.";
        }
        if (!newType.Active)
        {
            return $"{newType.Code} {newType.Name} is no longer used. Pick another type.";
        }
        // The current Type is trimmed and upper-cased before comparing. The comparison also
        // ignores case, so "ab " against code "AB" is no change.
        if (string.Equals(
            Normalise(SaleDetail.Type, currentType), newType.Code,
            StringComparison.OrdinalIgnoreCase))
        {
            return "Nothing has changed.";
        }

        // A line's Type belongs to a Tax Code, so the Type changes only to one
        // taxed the same way - the tax charged on the line never changes.
        var currentTaxCode = TaxCodeOf(sale, line, defaultCategoryId);
        // An item type without its own tax category is treated as charged under the default, the
        // same way a line without one is.
        var newTaxCode = newType.TaxCategory ?? defaultCategoryId;
        // Compared ordinally, so tax codes that differ only in case count as different and the
        // change is refused.
        if (!string.Equals(currentTaxCode, newTaxCode, StringComparison.Ordinal))
        {
            return $"{newType.Code} {newType.Name} has another Tax Code:"
                + " the Type changes only to one taxed the same, so the tax charged"
                + " never changes. To charge other tax, return the item and ring it"
                + " up again.";
        }
        return null;
    }

    /// <summary>
    /// Changes a line's Type under the edited copy of its receipt. Recorded
    /// with <paramref name="currentType"/> and the new code, normalised the
    /// way the receipt's editor normalises a changed value.
    /// </summary>
    public static SaleCorrection EditType(
        CompletedSale sale, Guid lineId, string? currentType, string? typed,
        ItemType newType, string defaultCategoryId, string? reason,
        DateTimeOffset at, string stationName, AuthorizationResult authorized)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(authorized);
        if (!authorized.Granted)
        {
            throw new InvalidOperationException(authorized.Refusal ?? "Not allowed.");
        }
        // EditType relies on TypeProblem for the null newType case. A null reaching this point
        // returns an error string, which is thrown.
        var problem = TypeProblem(sale, lineId, currentType, typed, newType, defaultCategoryId);
        if (problem != null)
        {
            throw new ArgumentException(problem);
        }
        // A detail edit does not move the line, so from and to are both the line's current dealer,
        // normalised.
        var division = Dealer.NormaliseCode(
            sale.Lines.First(l => l.Id == lineId).DealerCode);
        // A reason is optional for detail edits, unlike reassignment: a null reason is stored as
        // empty.
        return new SaleCorrection(
            Guid.NewGuid(), CorrectionKind.EditDetails, sale.Number, lineId,
            division, division, BusinessDate.Of(at), at, stationName,
            authorized.Operator, reason?.Trim() ?? string.Empty)
        {
            AdminPinEntered = authorized.AdminPinEntered,
            Detail = SaleDetail.Type,
            FromText = Normalise(SaleDetail.Type, currentType),
            ToText = newType.Code,
        };
    }

    /// <summary>
    /// Fixes a part of a line under the edited copy of its receipt - the
    /// inventory number, dealer field or description. Recorded with what it
    /// said and what it says now, both normalised the way the receipt
    /// normalises a changed value; the dealer is the line's own.
    /// </summary>
    public static SaleCorrection EditDetail(
        CompletedSale sale, Guid lineId, SaleDetail detail, string? current, string?
        text, string? reason, DateTimeOffset at, string stationName,
        AuthorizationResult authorized)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(authorized);
        if (!authorized.Granted)
        {
            throw new InvalidOperationException(authorized.Refusal ?? "Not allowed.");
        }
        var problem = EditProblem(sale, lineId, detail, current, text);
        if (problem != null)
        {
            throw new ArgumentException(problem);
        }

        var division = Dealer.NormaliseCode(
            sale.Lines.First(l => l.Id == lineId).DealerCode);
        return new SaleCorrection(
            Guid.NewGuid(), CorrectionKind.EditDetails, sale.Number, lineId,
            division, division, BusinessDate.Of(at), at, stationName,
            authorized.Operator, reason?.Trim() ?? string.Empty)
        {
            AdminPinEntered = authorized.AdminPinEntered,
            Detail = detail,
            FromText = Normalise(detail, current),
            ToText = Normalise(detail, text),
        };
    }

    /// <summary>Whether a value actually changes when typed: compared the way
    /// the receipt normalises it.</summary>
    public static bool Differs(SaleDetail detail, string? current, string? text)
        => !string.Equals(
            Normalise(detail, current), Normalise(detail, text), StringComparison.Ordinal);

    /// <summary>A blank box means no text at all; otherwise the text trimmed,
    /// and for the Type also in upper case.</summary>
    private static string? Normalise(SaleDetail detail, string? text)
        => string.IsNullOrWhiteSpace(text) ? null
            : detail == SaleDetail.Type ? text.Trim().ToUpperInvariant()
            : text.Trim();

    /// <summary>What a copy of the line reads as: the corrected description, or
    /// the one it was rung up with.</summary>
    public static string DescriptionOf(InvoiceLine line, IEnumerable<SaleCorrection> corrections)
        => LastEdit(line, SaleDetail.Description, corrections)?.ToText
            ?? line.Description;

    /// <summary>The Dealer field a copy of the line reads with - its last
    /// edit's, or the one it was rung up with.</summary>
    public static string? DealerFieldOf(InvoiceLine line, IEnumerable<SaleCorrection> corrections)
        => LastEdit(line, SaleDetail.DealerField, corrections) is { } edit
            ? edit.ToText
            : line.DealerField;

    /// <summary>The inventory number a copy of the line reads with - its last
    /// edit's, of the sold line where it is a return.</summary>
    public static string? InventoryNumberOf(InvoiceLine line, IEnumerable<SaleCorrection> corrections)
        => LastEdit(line, SaleDetail.InventoryNumber, corrections, line.ReturnsLineId) is { } edit
            ? edit.ToText
            : line.InventoryNumber;

    /// <summary>The Type a copy of the line reads with - its last edit's, or
    /// the one it was rung up with.</summary>
    public static string? TypeOf(InvoiceLine line, IEnumerable<SaleCorrection> corrections)
        => LastEdit(line, SaleDetail.Type, corrections, line.ReturnsLineId) is { } edit
            ? edit.ToText
            : line.TypeCode;

    /// <summary>The last edit of <paramref name="detail"/> made on a line, or on
    /// <paramref name="soldLine"/> where one is given.</summary>
    private static SaleCorrection? LastEdit(
        InvoiceLine line, SaleDetail detail, IEnumerable<SaleCorrection> corrections,
        Guid? soldLine = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(corrections);
        // A return line reads its inventory number and Type from the sold line it returns, so
        // edits made on the sale carry through to its returns. Description and dealer field are
        // looked up on the line's own id.
        var id = soldLine ?? line.Id;
        return corrections
            .Where(c => c.Kind == CorrectionKind.EditDetails
                && c.LineId == id
                && c.Detail == detail)
            .OrderBy(c => c.RecordedAt)
            .LastOrDefault();
    }

    /// <summary>Whether a sale has a corrected copy.</summary>
    public static bool IsEdited(InvoiceNumber invoice, IEnumerable<SaleCorrection> corrections)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        // Only detail edits create the "E" copy. A dealer reassignment alone leaves the number as
        // recorded.
        return corrections.Any(c => c.Kind == CorrectionKind.EditDetails
            && c.Invoice == invoice);
    }

    /// <summary>
    /// The number a sale is printed under: the number it was recorded with,
    /// with "E" after it once it has been edited, so that two different
    /// papers with the same number can never exist.
    /// </summary>
    public static string NumberText(
        InvoiceNumber invoice, IEnumerable<SaleCorrection> corrections)
        => IsEdited(invoice, corrections) ? invoice + "E" : invoice.ToString();

    /// <summary>
    /// A sale as it reads with its corrections applied: each line's
    /// description, dealer field, inventory number and Type as edited. The
    /// figures are unchanged.
    /// </summary>
    public static CompletedSale AsEdited(CompletedSale sale, IEnumerable<SaleCorrection> corrections)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // Materialised once so the four lookups per line do not each re-run a lazy source; an
        // existing collection is used as it is. Null corrections are not checked here, and the
        // spread throws on them.
        var list = corrections as IReadOnlyCollection<SaleCorrection> ?? [.. corrections];
        return sale with
        {
            Lines = [.. sale.Lines.Select(l => l with
            {
                Description = DescriptionOf(l, list),
                DealerField = DealerFieldOf(l, list),
                InventoryNumber = InventoryNumberOf(l, list),
                TypeCode = TypeOf(l, list),
            })],
        };
    }
}
