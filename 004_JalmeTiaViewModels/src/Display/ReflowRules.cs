namespace JalmeTia.ViewModels.Display;

/// <summary>
/// A cell in the landscape design grid.
/// </summary>
public readonly record struct GridCell(int Row, int Column, int RowSpan = 1, int ColumnSpan = 1);

/// <summary>
/// Where each cell lands after flipping to portrait. <c>Cells[i]</c> is where the i-th
/// input cell went; <c>RowSources[r]</c> is the design row that stacked row <c>r</c> came from.
/// </summary>
public sealed record StackPlan(
    IReadOnlyList<GridCell> Cells,
    IReadOnlyList<int> RowSources,
    int Columns);

/// <summary>
/// Reflows a landscape grid into a portrait stack.
/// </summary>
public static class ReflowRules
{
    /// <param name="order">
    /// <para>
    /// <see cref="StackOrder.Off"/> hands the cells back unchanged.
    /// </para>
    /// <para>
    /// <see cref="StackOrder.Pairs"/> reads the grid as two halves and puts two cells on
    /// every row; a cell that crosses both halves gets a row of its own.
    /// </para>
    /// <para>
    /// <see cref="StackOrder.ByColumn"/> stacks column by column; any other order stacks
    /// row by row.
    /// </para>
    /// </param>
    public static StackPlan Stack(
        IReadOnlyList<GridCell> cells, int columns, StackOrder order)
    {
        ArgumentNullException.ThrowIfNull(cells);
        columns = Math.Max(1, columns);

        switch (order)
        {
            case StackOrder.None:
                return new StackPlan(cells.ToList(), Array.Empty<int>(), columns);
            case StackOrder.Pairs:
                return Pairs(cells, columns);
        }

        // Distinct (row, column) — two cells may overlap, so one stacked row per position.
        var designOf = cells
            .Select(c => order == StackOrder.ByColumn ? (c.Column, c.Row) : (c.Row, c.Column))
            .Distinct().Order().ToList();
        // Stacked row numbers follow the sorted distinct positions, so two cells at the same (row,
        // column) share one row and gaps in the design grid leave no empty rows.
        var rowOf = designOf.Select((k, i) => (k, Row: i)).ToDictionary(p => p.k, p => p.Row);
        var folded = cells.Select(c =>
        {
            var logical = order == StackOrder.ByColumn ? (c.Column, c.Row) : (c.Row, c.Column);
            // Every stacked cell spans the full original width, since the plan reports a single
            // column.
            return new GridCell(rowOf[logical], 0, 1, columns);
        }).ToList();

        // RowSources keeps the design row even in ByColumn order, where the sort key is (column,
        // row) and the row sits second.
        var sources = designOf
            .Select(k => order == StackOrder.ByColumn ? k.Item2 : k.Item1)
            .ToList();
        return new StackPlan(folded, sources, 1);
    }

    static StackPlan Pairs(IReadOnlyList<GridCell> cells, int columns)
    {
        // True when the cell starts and ends in the same half, with half = column / 2; a cell at
        // column 1 spanning 2 reaches column 2 and so crosses halves.
        static bool Folded(GridCell c) => c.Column / 2 == (c.Column + Math.Max(1, c.ColumnSpan) - 1) / 2;
        // The Folded key is true for a cell that crosses halves, so it sorts after the cells
        // sharing its row and half and gets a row to itself.
        var designOf = cells
            .Select(c => (Row: c.Row, Half: c.Column / 2, Folded: !Folded(c)))
            .Distinct().OrderBy(k => k.Row).ThenBy(k => k.Half).ThenBy(k => k.Folded).ToList();
        var rowOf = designOf.Select((k, i) => (k, Row: i)).ToDictionary(p => p.k, p => p.Row);
        var placed = cells.Select(c =>
        {
            var folded = !Folded(c);
            var row = rowOf[(c.Row, c.Column / 2, folded)];
            return folded
                ? new GridCell(row, 0, 1, columns)
                : new GridCell(row, c.Column % 2, 1, Math.Min(Math.Max(1, c.ColumnSpan), 2 - c.Column % 2));
        }).ToList();
        // Plans built from pairs always report two columns, whatever the design width was.
        return new StackPlan(placed, designOf.Select(k => k.Row).ToList(), 2);
    }

    /// <summary>
    /// Width for a label at the target text factor, never scaled below its design width,
    /// and limited to the room it has when that room is known.
    /// </summary>
    public static double TextWidth(double designWidth, double textFactor,
        double room = double.PositiveInfinity)
    {
        // A factor below 1 is treated as 1, so labels never shrink; 100 at 1.25 gives 125.
        var wanted = Math.Round(designWidth * Math.Max(1.0, textFactor));
        // Zero, negative and infinite room count as unknown and leave the width unlimited; with a
        // room of 118.7, a wanted width of 125 becomes 118.
        return room is > 0 and < double.PositiveInfinity
            ? Math.Min(wanted, Math.Floor(room))
            : wanted;
    }
}
