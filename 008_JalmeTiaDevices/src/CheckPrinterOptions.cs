using JalmeTia.Core.Checks;
using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices;

/// <summary>
/// Where a check-stock driver looks for its options: where the check is on the stock, how many
/// stubs it has, and the driver's own moves of each printed field.
/// </summary>
public static class CheckPrinterOptions
{
    /// <summary>Where the check is on the stock.</summary>
    public static readonly PluginOptionDescriptor PositionOption = new(
        Key: "check-position",
        Label: "Check on the page",
        Type: PluginOptionType.Choice,
        DefaultValue: "Top",
        Choices: ["Top", "Middle", "Bottom"],
        Help: "Where the check is on the Letter sheet of check stock; the stubs take the " +
            "rest. Top is the common business voucher check.");

    /// <summary>How many stubs the stock has.</summary>
    public static readonly PluginOptionDescriptor StubsOption = new(
        Key: "check-stubs",
        Label: "Stubs",
        Type: PluginOptionType.Choice,
        DefaultValue: "Two",
        Choices: ["Two", "One"],
        Help: "How many stubs the stock has. Each prints the check's number and a short statement.");

    /// <summary>The unit the moves are in.</summary>
    public static readonly PluginOptionDescriptor UnitsOption = new(
        Key: "check-units",
        Label: "Move by, in",
        Type: PluginOptionType.Choice,
        DefaultValue: "Inches",
        Choices: ["Inches", "Millimetres"],
        Help: "The unit of the moves below.");

    /// <summary>The move of everything on the check, right.</summary>
    public static readonly PluginOptionDescriptor RightOption = new(
        Key: "check-right",
        Label: "Move right by",
        Type: PluginOptionType.Number,
        DefaultValue: "0",
        Help: "Moves everything printed to the right; below zero moves it left. Up to " +
            "1 inch (25.4 mm). Print the alignment page to see.");

    /// <summary>The move of everything on the check, down.</summary>
    public static readonly PluginOptionDescriptor DownOption = new(
        Key: "check-down",
        Label: "Move down by",
        Type: PluginOptionType.Number,
        DefaultValue: "0",
        Help: "Moves everything printed down; below zero moves it up. Up to 1 inch " +
            "(25.4 mm).");

    /// <summary>The moves of each printed field (each is added to <see cref="RightOption"/>/<see cref="DownOption"/>).</summary>
    public static readonly PluginOptionDescriptor DateRightOption = FieldOption("date", "Date", "right");
    /// <summary>The Date field's move down.</summary>
    public static readonly PluginOptionDescriptor DateDownOption = FieldOption("date", "Date", "down");
    /// <summary>The Payee field's move right.</summary>
    public static readonly PluginOptionDescriptor PayeeRightOption = FieldOption("payee", "Payee", "right");
    /// <summary>The Payee field's move down.</summary>
    public static readonly PluginOptionDescriptor PayeeDownOption = FieldOption("payee", "Payee", "down");
    /// <summary>The Amount field's move right.</summary>
    public static readonly PluginOptionDescriptor AmountRightOption = FieldOption("amount", "Amount", "right");
    /// <summary>The Amount field's move down.</summary>
    public static readonly PluginOptionDescriptor AmountDownOption = FieldOption("amount", "Amount", "down");
    /// <summary>The Words field's move right.</summary>
    public static readonly PluginOptionDescriptor WordsRightOption = FieldOption("words", "Words", "right");
    /// <summary>The Words field's move down.</summary>
    public static readonly PluginOptionDescriptor WordsDownOption = FieldOption("words", "Words", "down");
    /// <summary>The Memo field's move right.</summary>
    public static readonly PluginOptionDescriptor MemoRightOption = FieldOption("memo", "Memo", "right");
    /// <summary>The Memo field's move down.</summary>
    public static readonly PluginOptionDescriptor MemoDownOption = FieldOption("memo", "Memo", "down");

    /// <summary>
    /// The key always ends in "right" or "down"; any way other than "right" is keyed as down.
    /// </summary>
    private static PluginOptionDescriptor FieldOption(string key, string field, string way) =>
        new(Key: $"check-{key}-{(way == "right" ? "right" : "down")}",
            Label: $"{field}: move {way} by",
            Type: PluginOptionType.Number,
            DefaultValue: "0",
            Help: $"Moves only the {field.ToLowerInvariant()} {way}" +
                (way == "right" ? " (below zero: left)" : " (below zero: up)") + ", on top of the " +
                "move above. Up to 1 inch (25.4 mm). For stock whose boxes sit differently from " +
                "the usual layout; print the alignment page to see.");

    /// <summary>
    /// The order here fixes which move Problem reports first, and it must hold every Number option
    /// so each is checked against the limit.
    /// </summary>
    private static readonly PluginOptionDescriptor[] Moves =
    [
        RightOption, DownOption, DateRightOption, DateDownOption, PayeeRightOption, PayeeDownOption,
        AmountRightOption, AmountDownOption, WordsRightOption, WordsDownOption, MemoRightOption,
        MemoDownOption,
    ];

    /// <summary>Every option, for the selector.</summary>
    public static IReadOnlyList<PluginOptionDescriptor> All { get; } =
        [PositionOption, StubsOption, UnitsOption, ..Moves];

    /// <summary>
    /// The stock as its driver's options say it is. Every move is held within one inch either way.
    /// </summary>
    public static CheckStock Read(PluginOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Any unit value other than "Millimetres", including an unknown one, is read as inches.
        var perInch = options.Get(UnitsOption) == "Millimetres" ? 25.4m : 1m;

        // Converts to inches before clamping, so the limit is the same physical distance in both
        // units: 30 mm is 30 / 25.4 ≈ 1.18 inches and clamps to 1.
        double Inches(PluginOptionDescriptor option) =>
            Math.Clamp((double)(options.GetNumber(option) / perInch), -1, 1);

        FieldMove Move(PluginOptionDescriptor right, PluginOptionDescriptor down) =>
            new FieldMove(Inches(right), Inches(down));

        // An unknown or missing position falls back to Top, the option's default, instead of
        // failing.
        var position = options.Get(PositionOption) switch
        {
            "Middle" => CheckPosition.Middle,
            "Bottom" => CheckPosition.Bottom,
            _ => CheckPosition.Top,
        };
        // Anything other than "One" gives two stubs, matching the default of Two.
        var stubs = options.Get(StubsOption) == "One" ? 1 : 2;
        return new CheckStock(position, stubs, Inches(RightOption), Inches(DownOption))
        {
            DateMove = Move(DateRightOption, DateDownOption),
            PayeeMove = Move(PayeeRightOption, PayeeDownOption),
            AmountMove = Move(AmountRightOption, AmountDownOption),
            WordsMove = Move(WordsRightOption, WordsDownOption),
            MemoMove = Move(MemoRightOption, MemoDownOption),
        };
    }

    /// <summary>The problem with the options, or <c>null</c> while they fit the stock.</summary>
    public static string? Problem(PluginOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var millimetres = options.Get(UnitsOption) == "Millimetres";
        // The limit is one inch in either unit, so in millimetres it is 25.4; Read clamps to the
        // same range after converting, so a value this method accepts reads back unchanged.
        var band = millimetres ? 25.4m : 1m;
        foreach (var move in Moves)
        {
            // A value that does not parse is passed over here rather than reported, so only
            // readable numbers past the limit count as a problem.
            if (decimal.TryParse(options.Get(move), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)
                && Math.Abs(value) > band)
            {
                // Formatting with the invariant culture keeps the decimal point in 25.4 regardless
                // of the machine's culture.
                return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{move.Label} is at most {band} {(millimetres ? "mm" : "inch")} either way.");
            }
        }
        // No readable move is past the limit, so the options fit the stock.
        return null;
    }
}
