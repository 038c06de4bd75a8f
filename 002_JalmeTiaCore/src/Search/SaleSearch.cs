using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Search;

/// <summary>
/// Finds completed sales by what a cashier remembers about them: an invoice
/// number they can only half read, a type they half remember, a dollar amount.
/// Pure - every input is handed in, so the matching, the scoring, and the fuzzy
/// rules are decided by tests without a store, a drive, or the page that asks.
///
/// Every term may be a prefix of what it finds, so "chair" finds "Glass-top chairs".
/// Words judge on their own: an exact word scores, a prefix scores, a run inside a
/// word scores, a word a typing error or two away scores, and everything else is a miss.
///
/// A sale is found when at least one of the typed words finds a word on its lines,
/// and the words the lines carry but the query does not name are read past rather
/// than weighed against the match.
/// </summary>
public static class SaleSearch
{
    /// <summary>The most hits a search shows unless told otherwise.</summary>
    public const int DefaultLimit = 200;

    /// <summary>
    /// The widest difference that still counts as near, as a share of the
    /// amount named - ten percent - with a floor under it for an amount too small
    /// for a tenth of it to reach a dollar. Taken as whichever of the two is
    /// wider, so that a small amount may be a dollar out and a large one a tenth.
    /// </summary>
    public const decimal NearShare = 0.10m;
    /// <summary>The floor under the band a near amount must be within — see <see cref="NearShare"/>.</summary>
    public const decimal NearAtLeast = 1.00m;

    /// <summary>The words a query's text never narrows a search by.</summary>
    private static readonly HashSet<string> Ignored = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "the", "of", "with", "in", "on", "for", "to", "or",
    };

    /// <summary>
    /// Every name a dealer might be found by - its own, its business's, and its
    /// aliases - each on its own line, for the vendor a query names to be
    /// matched against.
    /// </summary>
    public static string VendorNames(Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);

        // Only names that are present are joined, one per line, so a dealer with no business or
        // aliases gives just its own name.
        return string.Join(
            '\n',
            new[] { dealer.Name, dealer.Business?.Name }.OfType<string>().Concat(dealer.Aliases?.Names ?? []));
    }

    /// <summary>
    /// Whether a line's type code matches what was typed: the code begins with
    /// it, or it is one of the codes the types named by it are filed under.
    /// </summary>
    private static bool TypeMatches(string? code, string type, IReadOnlySet<string> typeCodes) =>
        code is not null &&
        (code.StartsWith(type, StringComparison.OrdinalIgnoreCase) || typeCodes.Contains(code));

    /// <summary>
    /// Everything the query finds, strongest first, most recent first among the
    /// rest, at most <paramref name="limit"/> of them, with the count of all that
    /// were found. Corrections are read in: a line matches by what it sold as and
    /// by what a correction has since made of it. The dealer names the vendor is
    /// matched against are optional; without them a vendor matches by its code
    /// alone. The types are optional too; without them a type matches by its
    /// code alone.
    /// </summary>
    public static SaleSearchResult Find(
        IEnumerable<CompletedSale> sales, IEnumerable<SaleCorrection> corrections, SaleQuery query,
        IReadOnlyDictionary<string, string>? vendorNames = null,
        int limit = DefaultLimit, IEnumerable<ItemType>? types = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(corrections);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        // The corrections are read once into a list, so a lazy source is not enumerated again.
        var records = corrections.ToList();
        var byReturn = records.ToLookup(c => c.Invoice);
        // Stop words are dropped and repeats removed, so "the chair chair" scores the same as
        // "chair" and a query of only stop words narrows nothing.
        var words = Words(query.Words).Where(w => !Ignored.Contains(w)).Distinct(StringComparer.Ordinal).ToList();
        var vendor = query.Vendor.Trim();
        // vendorCodes is null only when no vendor was typed; the vendor test below runs only when
        // one was, which is what its null-forgiving uses rely on.
        var vendorCodes = vendor.Length == 0
            ? null
            : (vendorNames ?? new Dictionary<string, string>())
                .Where(v => v.Value.Contains(vendor, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Key)
                .ToHashSet(Dealer.CodeComparer);
        var type = query.Type.Trim();
        var typeCodes = ItemType.CodesMatching(types ?? [], type);
        var inventory = query.Inventory.Trim();
        var four = query.CardLastFour.Trim();
        var invoice = query.Invoice.Trim();
        var hits = new List<SaleSearchHit>();

        foreach (var sale in sales)
        {
            if (query.SalesOnly && sale.IsReturn)
            {
                continue;
            }

            if (query.From is { } from && sale.Day < from)
            {
                continue;
            }

            if (query.To is { } to && sale.Day > to)
            {
                continue;
            }

            if (invoice.Length > 0 && !InvoiceMatches(sale.Number, invoice))
            {
                continue;
            }

            // The corrections written about the sale afterward - for a return,
            // those of the sale it returns.
            var edits = byReturn[sale.ReturnOf ?? sale.Number].ToList();

            // A dealer code matches when it begins with what was typed, or when one of the
            // dealer's names contains it.
            if (vendor.Length > 0 && !sale.Lines.Any(l =>
                    l.DealerCode.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) ||
                    vendorCodes!.Contains(l.DealerCode) ||
                    // A correction that has since moved the line to another dealer
                    // counts too, on a sale but not on a return.
                    (sale.ReturnOf is null &&
                        (SaleCorrection.DealerOf(l, edits) is var by &&
                         (by.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) ||
                          vendorCodes!.Contains(by))))))
            {
                continue;
            }

            // The type a line was sold under, or a correction has since placed
            // it under: a line matches when what it is sold under begins with
            // what was typed, or is a code the types named by it are filed under.
            if (type.Length > 0 && !sale.Lines.Any(l =>
                    TypeMatches(l.TypeCode, type, typeCodes) ||
                    TypeMatches(SaleCorrection.TypeOf(l, edits), type, typeCodes)))
            {
                continue;
            }

            // The rule dealer and type above already hold: a line matches when what it was
            // sold under begins with what was typed. A line is sold under a number it
            // keeps, or one a correction has since put upon it.
            if (inventory.Length > 0 && !sale.Lines.Any(l =>
                    (l.InventoryNumber?.StartsWith(inventory, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (SaleCorrection.InventoryNumberOf(l, edits)?.StartsWith(inventory, StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                continue;
            }

            if (query.PaidBy is { } kind && !sale.Tenders.Any(t => t.Kind == kind))
            {
                continue;
            }

            // Only tenders whose card holds its last four digits are compared; the comparison is
            // exact, with no prefix.
            if (four.Length > 0 && !sale.Tenders.Any(t => t.Card is { HasLastFour: true, Last4: var f } && f == four))
            {
                continue;
            }

            // The words and the amount, when both were asked for, each scored on its
            // own: the words on the lines, the amount anywhere in the sale, the two
            // scores added. A sale the amount finds still has to carry one of the words.
            double score = 0;
            var reasons = new List<string>();

            if (query.Amount is { } amount)
            {
                // When an amount is asked for and nothing in the sale comes within the band, the
                // sale is dropped whatever its words would score.
                if (AmountScore(sale, amount) is not var (s, why))
                {
                    continue;
                }

                score += s;
                reasons.Add(why);
            }

            if (words.Count > 0)
            {
                // The words this sale's lines carry, each once, as the store
                // wrote it and as it reads - both, so a word the cashier knows
                // by either spelling still finds what a correction rewrote.
                var line = (
                    from l in sale.Lines
                    from w in Words(l.Description)
                        .Concat(sale.ReturnOf is null ? Words(SaleCorrection.DescriptionOf(l, edits)) : [])
                        .Concat(Words(l.DealerField ?? string.Empty))
                        .Concat(sale.ReturnOf is null ? Words(SaleCorrection.DealerFieldOf(l, edits) ?? string.Empty) : [])
                    select w).Distinct(StringComparer.Ordinal).ToList();

                // Each word the cashier typed scores by the best word the lines
                // carry, and one word found is enough; the words the lines carry
                // but the query does not name move nothing about the match. Only
                // the words that were named count toward the score.
                var matched = new List<string>();
                double wordScore = 0;

                foreach (var word in words)
                {
                    // Max throws on an empty sequence, so a sale whose lines carry no words scores
                    // 0 for every typed word instead.
                    var best = line.Count == 0
                        ? 0
                        : line.Max(t => WordScore(word, t));

                    if (best > 0)
                    {
                        matched.Add(word);
                        wordScore += best;
                    }
                }

                if (matched.Count == 0)
                {
                    continue;
                }

                // Each matched word adds 10 plus its own strength of 1 to 3, so more words found
                // always outweighs better spellings of fewer. Two exact words give 20 + 6 = 26.
                score += matched.Count * 10 + wordScore;
                reasons.Add(matched.Count == words.Count
                    ? "words: " + string.Join(", ", matched)
                    : $"words: {string.Join(", ", matched)} ({matched.Count} of {words.Count})");
            }

            hits.Add(new SaleSearchHit(sale, SaleCorrection.NumberText(sale.Number, edits), score, string.Join("; ", reasons)));
        }

        // Equal scores fall back to the latest completion, then to register and sequence, so the
        // order never depends on the order the sales came in.
        var ranked = hits
            .OrderByDescending(h => h.Score)
            .ThenByDescending(h => h.Sale.CompletedAt)
            .ThenByDescending(h => h.Sale.Number.Register)
            .ThenByDescending(h => h.Sale.Number.Sequence)
            .ToList();

        // The count returned is of every hit, not just the ones shown, so the page can say how
        // many more there were.
        var shown = new List<SaleSearchHit>();
        shown.AddRange(ranked.Take(limit));
        return new SaleSearchResult(shown.AsReadOnly(), ranked.Count);
    }

    /// <summary>
    /// Whether a sale's number is the one typed, in whole or in part: the full
    /// printed number, the short sequence number an operator usually has in hand,
    /// or the start of the printed number as it was typed. A trailing E is read
    /// past, and nothing typed matches every number.
    /// </summary>
    public static bool InvoiceMatches(InvoiceNumber number, string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // Trimming happens before the empty check, so blanks or a lone "E" match every number.
        typed = typed.Trim().TrimEnd('E', 'e');

        if (typed.Length == 0)
        {
            return true;
        }

        // The full printed form is tried first, then all digits as the sequence number, and only
        // then a prefix of the printed text. "42" therefore means sequence 42 and never a number
        // that merely starts with 42.
        if (InvoiceNumber.TryParse(typed, out var parsed))
        {
            return number == parsed;
        }

        if (typed.All(char.IsAsciiDigit))
        {
            // NumberStyles.None refuses signs and spaces, and a run of digits too long for an int
            // fails to parse, so it matches nothing rather than throwing.
            return int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) &&
                   number.Sequence == sequence;
        }

        return number.ToString().StartsWith(typed, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The strength of an exact amount - the same dollars as the sale, the line,
    /// its unit price, or its list amount - and the words that say which of
    /// the sale's amounts matched. Nearness is tried too, for something the amount
    /// only came close to, within the band <see cref="NearShare"/> sets, scored
    /// lower the further off it is.
    /// </summary>
    private static (double Score, string Reason)? AmountScore(CompletedSale sale, decimal amount)
    {
        // Amounts are compared by size alone, so a return's negative total is found by the
        // positive amount a cashier types.
        amount = Math.Abs(amount);
        var amounts = new List<(decimal Value, string Kind, string What)>
        {
            (Math.Abs(sale.Totals.Total), "total", string.Empty),
        };

        foreach (var l in sale.Lines)
        {
            amounts.Add((Math.Abs(l.Amount), "line", l.Description));
            // The unit price is stored as it stands, without taking its size alone as the other
            // amounts do.
            amounts.Add((l.UnitPrice, "price", l.Description));
            amounts.Add((Math.Abs(l.ListAmount), "line", l.Description));
        }

        string Said(decimal value, string kind, string what) =>
            what.Length == 0 ? $"{kind} {Money.Format(value)}" : $"{kind} {Money.Format(value)} {what}";

        // FirstOrDefault on a list of value tuples gives a default tuple with a null Kind when
        // nothing matches, so the Kind check is what tells "no exact amount" apart from a real
        // match. Without it, an amount of 0 would match that empty default.
        if (amounts.FirstOrDefault(c => c.Value == amount) is var (_, kind, what) && kind is not null)
        {
            return (100, Said(amounts.First(c => c.Value == amount).Value, kind, what));
        }

        // The band is the wider of a tenth of the amount and one dollar. An amount of 25.00 gives
        // a band of 2.50, and an amount of 4.00 gives 0.40, which is raised to 1.00.
        var band = Math.Max(NearAtLeast, Money.Round(amount * NearShare));
        if (amounts.Where(c => Math.Abs(c.Value - amount) <= band)
            .OrderBy(c => Math.Abs(c.Value - amount)).FirstOrDefault() is not { Kind: not null } close)
        {
            return null;
        }

        // The fraction runs from 0 at an exact hit to 1 at the edge of the band, so a near score
        // falls from 51 to 1 and always stays below the exact score of 100. For example, 25.00
        // typed against 26.00 gives a fraction of 1.00 / 2.50 = 0.4 and a score of 31.
        var fraction = (double)(Math.Abs(close.Value - amount) / band);
        return (50 * (1 - fraction) + 1, $"near: {Said(close.Value, close.Kind, close.What)}");
    }

    /// <summary>
    /// The words a description is read as: maximal runs of letters and digits,
    /// lowercased, in order.
    /// </summary>
    public static IReadOnlyList<string> Words(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var words = new List<string>();
        var start = -1;

        // The loop runs one past the end, so a word that ends the text is still closed and added.
        for (var i = 0; i <= text.Length; i++)
        {
            var inWord = i < text.Length && char.IsLetterOrDigit(text[i]);

            if (inWord && start < 0)
            {
                start = i;
            }
            else if (!inWord && start >= 0)
            {
                words.Add(text[start..i].ToLowerInvariant());
                start = -1;
            }
        }

        return words;
    }

    /// <summary>
    /// How well a typed word matches one word the sale says: 3 when exactly, 2
    /// when the word begins with it, 1.5 when the word holds it as a run of three
    /// letters or more, 1 when it is within the errors it may spend of the word or
    /// of the word's start, and 0 for a miss. One error is allowed a typed word of
    /// four letters or more, two a word of eight, none a shorter one, counted by
    /// <see cref="Distance"/>.
    /// </summary>
    public static double WordScore(string typed, string word)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(word);

        if (typed.Length == 0 || word.Length == 0)
        {
            return 0;
        }

        if (typed == word)
        {
            return 3;
        }

        // A prefix scores the same however much of the word is written, so
        // "chair" finds "Glass-top chairs" as it is typed. The other way round
        // is no hit.
        if (typed.Length >= 2 && word.StartsWith(typed, StringComparison.Ordinal))
        {
            return 2;
        }

        // A run of three letters or more inside a word scores too - never two,
        // which turn up nearly everywhere.
        if (typed.Length >= 3 && word.Contains(typed, StringComparison.Ordinal))
        {
            return 1.5;
        }

        // Failing those, a typing error is forgiven: one in a word of four letters
        // or more, two in a word of eight; a shorter word must be exact. The start
        // of a longer word counts too, so a word still being typed finds it.
        var allowed = typed.Length >= 8 ? 2 : typed.Length >= 4 ? 1 : 0;

        if (allowed == 0)
        {
            return 0;
        }

        // Comparing against the word's start lets a misspelled word still being typed match.
        // "tabel" is 2 away from "tables" but 1 away from its start "table", a swap of two
        // letters, so it scores 1.
        return Distance(typed, word) <= allowed ||
               (word.Length > typed.Length &&
                Distance(typed, word[..typed.Length]) <= allowed)
            ? 1
            : 0;
    }

    /// <summary>
    /// The fewest single-letter changes, insertions, deletions, and swaps of two
    /// neighbouring letters that change one word into the other. Words whose
    /// lengths differ by more than two get only that difference, which already
    /// exceeds any error a search allows.
    /// </summary>
    public static int Distance(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // A length gap of three or more already exceeds the two errors any word is allowed, so the
        // table is skipped and the gap itself is returned.
        if (Math.Abs(a.Length - b.Length) > 2)
        {
            return Math.Abs(a.Length - b.Length);
        }

        // d[i, j] holds the distance between the first i letters of a and the first j letters of
        // b. Row and column 0 are the cost of building from nothing.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
        {
            d[i, 0] = i;
        }

        for (var j = 0; j <= b.Length; j++)
        {
            d[0, j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // Swapping two neighbouring letters costs one change, not two, so "chiar" is 1
                // away from "chair".
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                {
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            }
        }

        return d[a.Length, b.Length];
    }
}
