namespace JalmeTia.Core.Tax;

/// <summary>
/// One row of a published graduated withholding table: an amount and the tax already due on it.
/// </summary>
/// <remarks>
/// Rows are in order and every figure is whole cents.
/// </remarks>
public sealed record TaxBracket(decimal To, decimal Tax);

/// <summary>
/// A published graduated withholding table: whole brackets for amounts to a named point and a flat
/// percentage collected above it, so the upper brackets need not be typed in at all.
/// </summary>
/// <remarks>
/// Up to <see cref="Top"/> the tax is that of the first row whose <see cref="TaxBracket.To"/> covers
/// the amount. Above it, <see cref="Percent"/> is applied to the whole part of the amount and the
/// remaining cents are looked up in the table.
/// </remarks>
public sealed record TaxBracketTable(
    string Authority,
    decimal Percent,
    IReadOnlyList<TaxBracket> Rows,
    string? Source = null)
{
    /// <summary>Top of the whole table.</summary>
    public decimal Top => Rows.Count == 0 ? decimal.Zero : Rows[^1].To;

    /// <summary>The tax on an amount; a negative amount yields the same figure negated.</summary>
    public decimal TaxOn(decimal amount)
    {
        // Negating first means refunds mirror sales exactly; the rest of the method sees only
        // amounts of zero or more.
        if (amount < decimal.Zero) return -TaxOn(-amount);
        if (amount <= Top) return Bracket(amount);

        var whole = decimal.Truncate(amount);          // 100.52 withholds on 100 plus on 0.52.
        return Money.Percent(whole, Percent) + Bracket(amount - whole);
    }

    private decimal Bracket(decimal amount)
    {
        // A whole amount leaves zero cents after truncation, and these add nothing.
        if (amount <= decimal.Zero) return decimal.Zero;
        foreach (var row in Rows)
            if (amount <= row.To) return row.Tax;
        throw new InvalidOperationException("Amount above the bracket table.");
    }

    /// <summary>Why this table cannot collect tax, for the UI to say, or <c>null</c>.</summary>
    public string? Problem()
    {
        if (Rows.Count == 0) return "it has no rows.";
        // Tax starts below zero so a first row with zero tax still passes the never-falling check.
        decimal to = 0, tax = -1;
        foreach (var row in Rows)
        {
            // To must rise strictly and Tax must never fall. A repeated To would leave the later
            // row unreachable, because Bracket stops at the first row that covers the amount.
            if (row.To <= to || row.To != Money.Round(row.To) ||
                row.Tax < tax || row.Tax != Money.Round(row.Tax))
                return $"the row up to {row.To} is out of order or not in whole cents.";
            to = row.To; tax = row.Tax;
        }
        // Above Top the leftover cents are always under 1 and are looked up in the rows. A table
        // ending below 1 would leave some cents uncovered, and Bracket would throw.
        return Top >= 1 ? null
             : "it must cover at least a dollar, so the cents above it can be looked up.";
    }
}
