/*
 * Builds fixed-width text pages for 1099 statement copies and a plain-paper 1096 worksheet, each
 * returned as a ReportDocument of lines. Copy lays the payer block and the form block side by
 * side, then adds the recipient block, one row group per box, and a footer that depends on which
 * copy it is. Worksheet1096 lists the summary figures and appends FilingNotes. The private helpers
 * Pair, Wrap and Cut keep every line within Width columns, either by truncating with a trailing
 * "~" or by word-wrapping.
 */
namespace JalmeTia.Core.Reporting;

/// <summary>The recipient's statement and the records kept, as printable documents.</summary>
public static class Form1099Copies
{
    /// <summary>
    /// Column budget for every page: the header splits it 56 + 36, Pair splits it 46 + 46, and rule
    /// lines and wrapped paragraphs use it whole.
    /// </summary>
    public const int Width = 92;
    public const string Legend =
        "This is important tax information and is being furnished to the IRS. If you are required to file a return, " +
        "a negligence penalty or other sanction may be imposed on you if this income is taxable and the IRS determines " +
        "that it has not been reported.";
    public const string ElectronicNote =
        "This electronic copy is for your records. Unless you agreed to receive your 1099 electronically, " +
        "the store furnishes it to you on paper as well.";
    /// <summary>
    /// Shown in place of the payer's telephone whenever Phone is null, in both Copy and
    /// Worksheet1096.
    /// </summary>
    public const string NoPhone = "NOT SET (Settings, Vendor accounts)";

    /// <summary>One statement copy; pass the full TIN only for the store's keeping copy.</summary>
    public static ReportDocument Copy(Form1099Statement statement, Form1099Payer payer,
        Form1099Copy copy, string? fullTin = null, IReadOnlyList<string>? record = null,
        bool electronic = false)
    {
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(payer);
        var form = statement.Form;
        var year = statement.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var doc = new List<string>();
        // Indexes into doc of the lines to print bold; each index is taken as doc.Count just
        // before the Add, so it names the line added next.
        var bold = new HashSet<int>();

        // Payer and form blocks side by side, then the recipient lines.
        var corrected = (statement.Corrected ? "[X] CORRECTED" : "[ ] CORRECTED") +
            (statement.Corrected && statement.CorrectedOn is { } d ? " " + d.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
        // The correction date is appended only when the statement is marked corrected and
        // CorrectedOn has a value, in M/d/yyyy invariant format.
        List<string> left =
        [
            corrected,
            "PAYER'S name, address and telephone number",
            "  " + payer.Name,
            .. payer.Address.Select(a => "  " + a),
            "  Telephone: " + (payer.Phone ?? NoPhone),
        ];
        // The right column ends with the copy label lines: two for Copy B, one for Copy 2, and
        // "PAYER'S FILE COPY" for any other copy value.
        List<string> right =
        [
            "OMB No. " + form.OmbNumber,
            form.Name,
            "For calendar year " + year,
            form.Title,
            .. copy switch
            {
                Form1099Copy.B => new[] { "Copy B", "For Recipient" },
                Form1099Copy.Two => new[] { "Copy 2" },
                _ => new[] { "PAYER'S FILE COPY" },
            },
        ];
        // Runs to the longer of the two columns; the shorter side is treated as empty strings for
        // its missing rows.
        for (var row = 0; row < Math.Max(left.Count, right.Count); row++)
        {
            var l = row < left.Count ? left[row] : string.Empty;
            var r = row < right.Count ? right[row] : string.Empty;
            // When the right cell is empty, the left text is added alone and uncut, so it may pass
            // column 56. Otherwise the left is cut to 55 and padded to 56, and the right is cut to
            // 36, giving at most 92 characters.
            doc.Add(r.Length == 0 ? l : Cut(l, 55).PadRight(56) + Cut(r, 36));
        }
        if (copy == Form1099Copy.Two)
        {
            doc.Add("Copy 2 - To be filed with recipient's state income tax return, when required.");
        }
        else if (copy == Form1099Copy.Payer)
        {
            doc.AddRange(Wrap(
                "The store's own record - not a copy for the IRS: " + form.Name +
                " has no Copy C (its copies are A, 1, B and 2).", Width));
        }
        doc.Add(new string('-', Width));

        // The unmasked TIN appears only on the payer copy and only when it is non-empty. Every
        // other case falls to MaskedTin, or to "(none on file)" when that is null, because ??
        // binds tighter than ?:.
        var tin = copy == Form1099Copy.Payer && fullTin is { Length: > 0 } ? fullTin : statement.MaskedTin ?? "(none on file)";
        doc.Add(Pair("PAYER'S TIN: " + (payer.Tin ?? "(not set)"), "RECIPIENT'S TIN: " + tin));
        doc.Add("RECIPIENT'S name, street address (including apt. no.), city or town, state and ZIP code");
        doc.Add("  " + Cut(statement.LegalName, 90));
        if (statement.SecondName is { } second) doc.Add("  " + Cut(second, 90));
        // An empty address list still yields one placeholder line, so the recipient block never
        // ends right after the name.
        doc.AddRange(statement.Address.Count == 0
            ? new[] { "  (no mailing address on file)" }
            : statement.Address.Select(a => "  " + Cut(a, 90)));
        doc.Add("Account number (see instructions): " + statement.Account);
        doc.Add(new string('-', Width));

        // Boxes in order: the form's amount, zero withheld, blanks for the rest.
        foreach (var box in Form1099Box.For(form.Kind, statement.Year))
        {
            // Each non-empty column is 14 characters wide, for example "$ " plus the amount
            // right-aligned in 12. The form's own box shows the amount, withheld boxes show zero,
            // other money boxes show "$" and 13 spaces, and check boxes show "[ ]". Any other kind
            // gets an empty column.
            var column = box.Number == form.BoxNumber ? "$ " + Money.Format(statement.Amount).PadLeft(12)
                : box.IsWithheld ? "$ " + Money.Format(0m).PadLeft(12)
                : box.Kind == Form1099BoxKind.Money ? "$" + new string(' ', 13)
                : box.Kind == Form1099BoxKind.Check ? "[ ]" : string.Empty;
            // Titles wrap at 70 characters. The first row is prefixed with the box number padded
            // to 4, and continuation rows get 4 spaces, so every row is at most 74 characters
            // long.
            var rows = Wrap(box.Title, 70).Select((t, n) =>
                (n == 0 ? box.Number : string.Empty).PadRight(4) + t).ToList();
            for (var n = 0; n < rows.Count; n++)
            {
                // Every wrapped row of a withheld box is marked bold, not just its first row.
                if (box.IsWithheld) bold.Add(doc.Count);
                // Only the last row of a box carries the column. It is padded to Width minus the
                // column length: with a 14-character column the row is padded to 78, which any row
                // of at most 74 fits, so the figure ends exactly at column 92.
                doc.Add(n < rows.Count - 1 ? rows[n] : rows[n].PadRight(Width - column.Length) + column);
            }
        }

        doc.Add(new string('-', Width));
        var site = "www.irs.gov/Form" + form.ShortName.Replace("-", string.Empty, StringComparison.Ordinal);
        // Only Copy B gets the legend, the keep-for-records line, the optional electronic note and
        // the recipient instructions. The payer copy gets the record lines instead, and Copy 2
        // gets no footer text.
        if (copy == Form1099Copy.B)
        {
            doc.AddRange(Wrap(Legend, Width));
            doc.Add(form.Name + "   (keep for your records)   " + site);
            if (electronic) doc.AddRange(Wrap(ElectronicNote, Width));
            doc.AddRange(Instructions(statement, site));
        }
        else if (copy == Form1099Copy.Payer)
        {
            // A null record adds nothing; each record entry is wrapped on its own.
            doc.AddRange((record ?? Array.Empty<string>()).SelectMany(r => Wrap(r, Width)));
        }

        var heading = copy switch { Form1099Copy.B => "Copy B", Form1099Copy.Two => "Copy 2", _ => "Payer's file copy" };
        // The title joins the form name, year, form title, copy heading and account number.
        return new ReportDocument(form.Name + " " + year + " " + form.Title + " - " + heading + " - " + statement.Account, doc)
        {
            BoldLines = bold,
        };
    }

    /// <summary>
    /// The "Form 1096 Worksheet" sheet: a plain-paper print of the figures the 1096's boxes ask
    /// for, for making the filing by hand.
    /// </summary>
    public static ReportDocument Worksheet1096(Year1099 year, Form1099Payer payer,
        DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(year);
        ArgumentNullException.ThrowIfNull(payer);
        var y = year.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The printed time is converted to the local time of the machine before formatting.
        List<string> doc =
        [
            "FORM 1096 WORKSHEET - NOT FOR FILING",
            "The figures for Form 1096, Annual Summary and Transmittal of U.S. Information Returns.",
            "Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture) +
                " on " + stationName,
            new string('=', Width),
            "Filer's name and address:",
            "  " + payer.Name,
            .. payer.Address.Select(a => "  " + a),
            "Telephone number of the person to contact: " + (payer.Phone ?? NoPhone),
            new string('-', Width),
            Pair("1  Employer identification number", payer.Tin ?? "(not set - Settings, Vendor accounts)"),
            Pair("3  Total number of forms", year.ToFile.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Pair("4  Federal income tax withheld", Money.Format(0m)),
            Pair("5  Total amount reported with this Form 1096", Money.Format(year.TotalToFile)),
            Pair("6  Type of form", year.Form.ShortName),
            Pair("   Calendar year", y),
            new string('-', Width),
        ];
        // Lists the dealer code of each vendor without a tax ID, comma-separated, in one wrapped
        // sentence.
        if (year.MissingTin.Count > 0)
        {
            doc.AddRange(Wrap("No tax ID on file for " +
                string.Join(", ", year.MissingTin.Select(v => v.DealerCode)) +
                ": get their W-9 before filing.", Width));
        }
        // Wraps each note with a two-space indent on its continuation lines, so they sit under the
        // text after the leading "- ".
        doc.AddRange(FilingNotes(year).SelectMany(n => Wrap(n, Width, "  ")));
        return new ReportDocument("Form 1096 worksheet " + y + " - NOT FOR FILING", doc);
    }

    /// <summary>Filing requirements and deadlines for the year, as plain sentences.</summary>
    public static IReadOnlyList<string> FilingNotes(Year1099 year)
    {
        ArgumentNullException.ThrowIfNull(year);
        // Every deadline falls in the year after the reporting year, for example 2024 reporting
        // gives 2025.
        var next = (year.Year + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new[]
        {
            "- Copy A of the 1099 and the official Form 1096 are printed by the IRS in red ink to be scanned: " +
                "they cannot be printed on plain paper. To file on paper, order the official forms from the IRS " +
                "(www.irs.gov/EmployerForms); or file electronically.",
            "- A shop filing 10 or more information returns in a year (all kinds together) must file them " +
                "electronically. Form 1096 goes only with paper Copies A.",
            "- Electronic filing: the IRS's free IRIS (www.irs.gov/IRIS) or the shop's filing software, with the CSV (F8). " +
                "Filing from this register: later.",
            year.Form.Kind == Form1099Kind.Misc
                ? $"- Due for the 1099-MISC: Copy B to each vendor by January 31, {next}; Copy A to the IRS by February 28, {next} on paper or " +
                    $"March 31, {next} electronically (the next business day when one falls on a weekend or holiday)."
                : "- Due for the 1099-NEC: Copy B to each vendor and Copy A to the IRS by January 31, " +
                    next + ", on paper or electronically (the next business day when it falls on a weekend or holiday).",
        };
    }

    /// <summary>
    /// Builds the recipient instructions as wrapped lines. The NEC form gets the W-2/employee
    /// paragraph and its own box text, and names state boxes 5-7; any other form kind gets the
    /// other-income text and boxes 16-18.
    /// </summary>
    private static IEnumerable<string> Instructions(Form1099Statement s, string site)
    {
        var box = s.Form.BoxNumber;
        var lines = new List<string> { "Instructions for Recipient" };
        if (s.Form.Kind == Form1099Kind.Nec)
        {
            lines.Add("You received this form instead of Form W-2 because the payer did not consider you an employee and did not withhold income tax or social security and Medicare taxes. If you believe you are an employee and cannot get the payer to correct this form, see Form 8919 and Pub. 1779.");
            lines.Add("Box " + box + ". Shows your nonemployee compensation. If it is self-employment (SE) income, report it on Schedule C or F (Form 1040) and complete Schedule SE (Form 1040); if it is not (for example, income from a sporadic activity or a hobby), report it on the \"Other income\" line of Schedule 1 (Form 1040).");
        }
        else
        {
            lines.Add("Box " + box + ". Generally, report this amount on the \"Other income\" line of Schedule 1 (Form 1040) and identify the payment. If it is trade or business income, report it on Schedule C or F (Form 1040). Amounts shown may be subject to self-employment (SE) tax: see the Instructions for Schedule SE (Form 1040).");
        }
        lines.Add("Recipient's TIN. For your protection, this form shows only the last four digits of your TIN; the payer has reported your complete TIN to the IRS.");
        lines.Add("Box 4. Shows backup withholding. Boxes " + (s.Form.Kind == Form1099Kind.Nec ? "5-7" : "16-18") + ". State income tax withheld reporting boxes.");
        lines.Add("Account number: the payer's number for you. Incorrect? Call the payer at the number above. Full instructions: " + site + ".");
        return lines.SelectMany(t => Wrap(t, Width));
    }

    private static string Pair(string left, string right)
    {
        // Each half is cut to fit, left to 45 then padded to 46 and right to 46, so a pair never
        // exceeds 92 characters.
        return Cut(left, 45).PadRight(46) + Cut(right, 46);
    }

    /// <summary>
    /// Greedy word wrap. Splitting drops empty entries, so runs of spaces collapse to one and an
    /// all-space text yields no lines.
    /// </summary>
    private static List<string> Wrap(string text, int width, string indent = "")
    {
        var lines = new List<string>();
        var line = new System.Text.StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Breaks only when the line already holds text and adding a space and the word would
            // pass the width. A word longer than the width therefore stays whole on its own line.
            // With width 10, "aaaa bbbb cc" gives "aaaa bbbb" (length 9) and then "cc", since 9 +
            // 1 + 2 = 12.
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                lines.Add(line.ToString());
                // Continuation lines start with the indent, and the indent counts toward the
                // width.
                line.Clear().Append(indent);
            }
            // No space goes before the first word of a line, whether the line is empty or holds
            // only the indent.
            line.Append(line.Length == 0 || line.ToString() == indent ? string.Empty : " ").Append(word);
        }
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    /// <summary>
    /// Keeps width - 1 characters and adds "~", so a cut result is exactly width long; "ABCDEFG"
    /// cut to 5 gives "ABCD~".
    /// </summary>
    private static string Cut(string text, int width) =>
        text.Length <= width ? text : text[..(width - 1)] + "~";
}
