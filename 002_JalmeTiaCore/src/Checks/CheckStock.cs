/*
 * Holds where a check sits on the page, its stub count, an offset in inches for the whole check
 * and optional offsets for each field. Describe turns all of this into one summary line. A field
 * is listed only if it has a nonzero move.
 */
namespace JalmeTia.Core.Checks;

public sealed record CheckStock(
    CheckPosition Position = CheckPosition.Top,
    int Stubs = 2,
    double RightInches = 0,
    double DownInches = 0)
{
    public FieldMove DateMove { get; init; } = FieldMove.None;

    public FieldMove PayeeMove { get; init; } = FieldMove.None;

    public FieldMove AmountMove { get; init; } = FieldMove.None;

    public FieldMove WordsMove { get; init; } = FieldMove.None;

    public FieldMove MemoMove { get; init; } = FieldMove.None;

    public static CheckStock Default { get; } = new();

    public const double MaxOffsetInches = 1f;

    /// <summary>
    /// Prints the size with two decimals in invariant culture and chooses the word by sign: -0.25
    /// with right/left gives "0.25 in left", and zero counts as plus.
    /// </summary>
    internal static string Offset(double inches, string plus, string minus) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Math.Abs(inches):0.00} in {(inches < 0 ? minus : plus)}");

    public string Describe()
    {
        // Any value other than Middle or Bottom reads as on top.
        var where = Position switch { CheckPosition.Middle => "Check in the middle", CheckPosition.Bottom => "Check at the bottom", _ => "Check on top" };
        var moved = new List<string>();
        foreach (var f in new[] { ("date", DateMove), ("payee", PayeeMove), ("amount", AmountMove), ("words", WordsMove), ("memo", MemoMove) })
            if (!f.Item2.IsNone)
                moved.Add($"{f.Item1} {Offset(f.Item2.RightInches, "right", "left")}, {Offset(f.Item2.DownInches, "down", "up")}");
        // Default gives "Check on top, two stubs; moved 0.00 in right, 0.00 in down", and any
        // Stubs value except 1 reads as two stubs.
        return $"{where}, {(Stubs == 1 ? "one stub" : "two stubs")}; moved {Offset(RightInches, "right", "left")}, {Offset(DownInches, "down", "up")}"
               + (moved.Count == 0 ? string.Empty : "; " + string.Join("; ", moved));
    }
}

public sealed record FieldMove(double RightInches = 0, double DownInches = 0)
{
    public static FieldMove None { get; } = new();

    public bool IsNone => RightInches == 0 && DownInches == 0;
}
