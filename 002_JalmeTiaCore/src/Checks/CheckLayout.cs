using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Checks;

/// <summary>
/// Where things go on a check, in 96ths of an inch, with the stock's own offsets applied.
/// Each check gets a page of its own, with one or two stubs.
/// </summary>
public static class CheckLayout
{
    public const double Inch = 96;

    /// <summary>Sizes are given in points and turned into 96ths of an inch.</summary>
    public const double FieldSize = 11 * Inch / 72;
    public const double StubSize = 9.5 * Inch / 72;

    /// <summary>The smallest a field's text shrinks to before it is let run off the line.</summary>
    public const double SmallestSize = 8 * Inch / 72;

    public const int StubColumns = 64;
    public const string DateFormat = "MM/dd/yyyy";
    public const double AddressSize = 10 * Inch / 72;
    public const int AddressLines = 4;

    /// <summary>Where the check's part of the stock starts, in inches from the top of the page, and how tall it is.</summary>
    public static (double X, double TopOffset) CheckPart(CheckStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        return stock.Position switch
        {
            CheckPosition.Middle => (3.5, 3.5),
            CheckPosition.Bottom => (7.5, 3.5),
            _ => (0d, 3.5),
        };
    }

    /// <summary>
    /// The stub parts on the stock, from the top: one, or two.
    /// </summary>
    public static IReadOnlyList<(double X, double TopOffset)> StubParts(CheckStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        (double X, double TopOffset)[] parts = stock.Position switch
        {
            CheckPosition.Middle => [(0, 3.5), (7, 4)],
            CheckPosition.Bottom => [(0, 3.5), (3.5, 4)],
            _ => [(3.5, 3.5), (7, 4)],
        };
        // With one stub only the first part is kept; any other count gives both.
        return stock.Stubs == 1 ? [parts[0]] : parts;
    }

    /// <summary>The whole run of checks, one page per check.</summary>
    public static CheckPages Pages(IReadOnlyList<PrintedCheck> checks, CheckStock stock)
    {
        ArgumentNullException.ThrowIfNull(checks);
        // With no checks the title has no numbers; otherwise it names the first and last check as
        // given, in list order.
        var overall = checks.Count switch
        {
            0 => "Vendor checks",
            1 => $"Vendor check {checks[0].Number}",
            _ => $"Vendor checks {checks[0].Number} to {checks[^1].Number}",
        };
        List<CheckPage> pages = [];
        pages.AddRange(checks.Select(c => Page(c, stock)));
        return new CheckPages(overall, pages);
    }

    /// <summary>One check: the date, the payee, the figures and the words, the memo, the address, and its stubs.</summary>
    public static CheckPage Page(PrintedCheck check, CheckStock stock)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(stock);
        List<PlacedText> texts = [];
        // Only X of the check part is used, and it is passed as the field's top; each field's Y is
        // added to it, so a Bottom check starts 7.5 inches down.
        var partX = CheckPart(stock).X;
        texts.Add(Field(stock, partX, DateField, check.Date.ToString(DateFormat, CultureInfo.InvariantCulture), move: stock.DateMove));
        texts.Add(Field(stock, partX, PayeeField, check.Payee, move: stock.PayeeMove));
        texts.Add(Field(stock, partX, FiguresField, CheckWords.Figures(check.Amount, 12), alignRight: true, move: stock.AmountMove));
        // The words line gets as many columns as fit at full field size, taking a character as 0.6
        // of the type size wide: 7.4 × 96 / (14.67 × 0.6) ≈ 80.7, so 80 columns.
        var wordsColumns = (int)Math.Floor(WordsField.Width * Inch / (FieldSize * 0.6));
        texts.Add(Field(stock, partX, WordsField, CheckWords.AmountFilled(check.Amount, wordsColumns), move: stock.WordsMove));
        texts.Add(Field(stock, partX, MemoField, check.Memo, move: stock.MemoMove));
        foreach (var (line, index) in check.Address.Take(AddressLines).Select((line, i) => (line, i)))
        {
            // Each address line sits 0.17 inch below the one before; lines past AddressLines are
            // dropped.
            texts.Add(Field(stock, partX, (AddressField.X, AddressField.Y + (index * 0.17), AddressField.Width), line, size: AddressSize));
        }

        var parts = StubParts(stock);
        // The stub labels are taken by index, so StubLabels must have at least as many entries as
        // StubParts returns, two at most.
        for (var i = 0; i < parts.Count; i++)
        {
            // Every stub on the page carries the same lines; only the label differs.
            texts.AddRange(Stub(stock, parts[i].X, StubLines(check), StubLabels[i]));
        }

        return new CheckPage($"Check {check.Number} - {check.DealerCode}", texts, []);
    }

    /// <summary>
    /// The stub's lines: the settlement's figures, or for an advance a note that it is
    /// taken off the next settlement.
    /// </summary>
    public static IReadOnlyList<string> StubLines(PrintedCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        var statement = check.Statement;
        if (statement.Advance)
        {
            return
            [
                Columns($"Check {check.Number}", "Date " + check.Date.ToString(DateFormat, CultureInfo.InvariantCulture)),
                Cut($"Pay to: {check.DealerCode}  {check.Payee}"),
                Cut($"ADVANCE against {statement.Month.Name} sales"),
                string.Empty,
                Figure("Advance", statement.Check),
                Figure("Check amount", statement.Check),
                Cut("  Taken off your next settlement, with your rent and charges."),
            ];
        }

        // Only a part after the first is marked, for sales that came in after the first check for
        // the month.
        var extra = statement.Part > 1
            ? string.Create(CultureInfo.InvariantCulture, $", part {statement.Part} (sales that arrived after)")
            : string.Empty;
        List<string> lines =
        [
            Columns($"Check {check.Number}", "Date " + check.Date.ToString(DateFormat, CultureInfo.InvariantCulture)),
            Cut($"Pay to: {check.DealerCode}  {check.Payee}"),
            Cut($"Settlement for {statement.Month.Name}{extra}"),
            Cut($"Period {statement.Month.First.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)} to {statement.Month.Last.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}"),
            string.Empty,
            Figure("Gross sales", statement.GrossSales),
        ];
        // A zero commission is left off the stub rather than shown as 0.00.
        if (statement.Commission != 0)
        {
            lines.Add(Figure("Commission", -statement.Commission));
        }

        lines.AddRange(
        [
            Figure("Net sales", statement.NetSales),
            statement.Deducted >= 0
                ? Figure("Taken for rent, fees and charges", -statement.Deducted)
                : Figure("Credit paid out with this check", -statement.Deducted),
            Figure("Check amount", statement.Check),
        ]);
        if (statement.CardFee != 0)
        {
            lines.Add(Cut($"  The amount taken includes card fees of {Money.Format(statement.CardFee)}."));
        }

        // Only a positive balance is printed; zero or a credit shows nothing.
        if (statement.StillOwed > 0)
        {
            lines.Add(Cut($"  Still owed to the store after this check: {Money.Format(statement.StillOwed)}."));
        }

        return lines;
    }

    /// <summary>
    /// The alignment page held up against a check to see where the form sits: dashed
    /// rules on the perforations, a ruler along the top of the check, and a sample in
    /// each field laid out the way it will print, so the offsets can be set until the
    /// two line up.
    /// </summary>
    public static CheckPage AlignmentPage(CheckStock stock, string storeName, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(stock);
        List<PlacedText> texts = [];
        List<PlacedLine> lines = [];
        var partX = CheckPart(stock).X;
        var right = stock.RightInches * Inch;
        var down = stock.DownInches * Inch;
        var smallSize = 7 * Inch / 72;

        // Where each part of the stock ends and the next begins.
        var cuts = stock.Position == CheckPosition.Bottom ? new double[] { 3.5, 7.5 } : [3.5, 7];
        foreach (var cut in cuts)
        {
            lines.Add(new PlacedLine(0.3 * Inch + right, (cut * Inch) + down, (8.2 * Inch) + right, (cut * Inch) + down, true));
        }

        // A tick every quarter inch along the top, a longer one at each inch, numbered in
        // inches - so it can be seen by how much the form is shifted along the page.
        for (var eighth = 2; eighth <= 32; eighth++)
        {
            var x = (eighth * Inch / 4) + right;
            var top = ((partX + 0.2) * Inch) + down;
            lines.Add(new PlacedLine(x, top, x, top + (eighth % 4 == 0 ? 10 : 5), false));
            if (eighth % 4 == 0)
            {
                texts.Add(new PlacedText(x - 3, top + 11, (eighth / 4).ToString(CultureInfo.InvariantCulture), smallSize, 12, false, false));
            }
        }

        // Every field box on the check, with a sample written in the size it will print,
        // the name of the field above it and a dashed box around it.
        foreach (var (name, location, sample, figures, move) in new (string Name, (double X, double Y, double Width) Where, string Sample, bool Figures, FieldMove Move)[]
        {
            ("DATE", DateField, day.ToString(DateFormat, CultureInfo.InvariantCulture), false, stock.DateMove),
            ("PAY TO THE ORDER OF", PayeeField, "Vendor's name as on their account", false, stock.PayeeMove),
            ("AMOUNT", FiguresField, CheckWords.Figures(1234.56m, 12), true, stock.AmountMove),
            ("AMOUNT IN WORDS", WordsField, CheckWords.AmountFilled(1234.56m, 60), false, stock.WordsMove),
            ("MEMO", MemoField, "ALJE0 - September 2026 sales", false, stock.MemoMove),
            ("ADDRESS (for a window envelope, when the vendor has one)", AddressField, "Vendor's name", false, FieldMove.None),
        })
        {
            // Only the address sample prints at the address size, matching how Page lays out the
            // address lines.
            var size = location == AddressField ? AddressSize : FieldSize;
            var text = Field(stock, partX, location, sample, figures, size, move);
            texts.Add(text);
            // The field name sits about one and a third of its own size above the sample, so it
            // does not overlap the sample.
            texts.Add(new PlacedText(text.X, text.Y - (smallSize * 1.35), name, smallSize, text.BoxWidth, false, false));
            lines.Add(new PlacedLine(text.X - 3, text.Y - 2, text.X + text.BoxWidth + 3, text.Y - 2, true));
            // The box bottom is 1.25 times the text size below the top, roughly one line of the
            // sample.
            lines.Add(new PlacedLine(text.X - 3, text.Y + (text.Size * 1.25), text.X + text.BoxWidth + 3, text.Y + (text.Size * 1.25), true));
            lines.Add(new PlacedLine(text.X - 3, text.Y - 2, text.X - 3, text.Y + (text.Size * 1.25), true));
            lines.Add(new PlacedLine(text.X + text.BoxWidth + 3, text.Y - 2, text.X + text.BoxWidth + 3, text.Y + (text.Size * 1.25), true));
        }

        List<string> stub =
        [
            "ALIGNMENT TEST - print this on plain paper, not on a check.",
            storeName,
            Cut(stock.Describe()),
            string.Empty,
            "Hold this page against a blank check, a light behind them.",
            "Each sample should sit in its place on the check: the date",
            "by DATE, the name after PAY TO THE ORDER OF, the figures in",
            "the amount box, the words on the line below, the memo by MEMO.",
            "The dashed lines should fall on the perforations.",
            string.Empty,
            "Too far left? Make 'Move right by' bigger. Too low? Make",
            "'Move down by' smaller (below zero moves it up). Settings",
            "(F12) > Devices > Check printer; then print this again.",
        ];
        // The instructions go on the first stub part only, with no label.
        texts.AddRange(Stub(stock, StubParts(stock)[0].X, stub, string.Empty));
        return new CheckPage("Alignment test", texts, lines);
    }

    /// <summary>
    /// One field, within the space the form gives it. Text too long for the box shrinks
    /// half a point at a time, down to the smallest size; past that it runs over.
    /// </summary>
    private static PlacedText Field(
        CheckStock stock,
        double checkTop,
        (double X, double Y, double Width) field,
        string text,
        bool alignRight = false,
        double size = FieldSize,
        FieldMove? move = null)
    {
        var boxWidth = field.Width * Inch;
        // Width is estimated as 0.6 of the size per character; the loop stops at SmallestSize, and
        // text that still does not fit is left at that size to run past the box.
        while (text.Length * 0.6 * size > boxWidth && size > SmallestSize)
        {
            // Math.Max keeps the last step from going below SmallestSize, so the loop always ends.
            size = Math.Max(SmallestSize, size - 0.5);
        }

        var fieldMove = move ?? FieldMove.None;
        return new PlacedText(
            (field.X + stock.RightInches + fieldMove.RightInches) * Inch,
            (checkTop + field.Y + stock.DownInches + fieldMove.DownInches) * Inch,
            text,
            size,
            boxWidth,
            false,
            alignRight);
    }

    /// <summary>
    /// One stub, its lines one below the other, and a label under them. The first line is
    /// bold; text is never wrapped.
    /// </summary>
    private static IEnumerable<PlacedText> Stub(CheckStock stock, double partTop, IReadOnlyList<string> lines, string label)
    {
        var x = (0.5 + stock.RightInches) * Inch;
        var y = (partTop + 0.35 + stock.DownInches) * Inch;
        double boxWidth = 7 * Inch;
        // Stub lines are 1.3 times the stub size apart, rounded to hundredths: 12.67 × 1.3 ≈
        // 16.47.
        var lineStep = Math.Round(StubSize * 1.3, 2);
        for (var i = 0; i < lines.Count; i++)
        {
            yield return new PlacedText(x, y + (i * lineStep), lines[i], StubSize, boxWidth, i == 0, false);
        }

        if (label.Length > 0)
        {
            // The label leaves one blank line after the stub's lines.
            yield return new PlacedText(x, y + ((lines.Count + 1) * lineStep), label, StubSize * 0.85, boxWidth, false, false);
        }
    }

    private static string Figure(string label, decimal amount) =>
        $"  {label.PadRight(46)}{Money.Format(amount).PadLeft(14)}";

    private static string Columns(string left, string right) =>
        left + right.PadLeft(Math.Max(1, StubColumns - left.Length));

    private static string Cut(string text) =>
        text.Length > StubColumns ? text[..(StubColumns - 1)] + '~' : text;

    /// <summary>Where the date goes.</summary>
    private static readonly (double X, double Y, double Width) DateField = (6.3, 0.55, 1.75);

    /// <summary>Where the payee's name goes: after "PAY TO THE ORDER OF".</summary>
    private static readonly (double X, double Y, double Width) PayeeField = (1.05, 1.20, 5.05);

    /// <summary>Where the figures go: the amount box.</summary>
    private static readonly (double X, double Y, double Width) FiguresField = (6.55, 1.20, 1.5);

    /// <summary>Where the amount in words goes.</summary>
    private static readonly (double X, double Y, double Width) WordsField = (0.35, 1.62, 7.4);

    /// <summary>Where the memo goes.</summary>
    private static readonly (double X, double Y, double Width) MemoField = (0.65, 2.78, 3.4);

    /// <summary>Where the payee's address goes, for a window envelope.</summary>
    private static readonly (double X, double Y, double Width) AddressField = (1.05, 1.98, 3.6);

    /// <summary>The label under each stub, from the top.</summary>
    public static IReadOnlyList<string> StubLabels { get; } =
        ["Vendor's copy - keep for your records", "Store's copy"];
}
