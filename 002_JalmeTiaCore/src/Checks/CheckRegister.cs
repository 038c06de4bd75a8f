using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Checks;

/// <summary>
/// The register of cheque numbers: which numbers have been issued, reprinted or voided, in which book, and
/// which payment each live cheque stands for.
///
/// <para>
/// The register is <b>per book</b>: <see cref="Book"/> is the book it is of, every per-number member is
/// narrowed to it, and <see cref="InBook"/> asks the same entries about a different book. Questions about
/// which payment is live on which cheque are asked across every book.
/// </para>
/// </summary>
public sealed class CheckRegister
{
    /// <summary>The largest check number: nine digits.</summary>
    public const long LargestNumber = 999999999;

    readonly Dictionary<long, List<CheckEntry>> _byNumber;

    /// <summary>Every entry in every book, by book and number.</summary>
    readonly Dictionary<(Guid Book, long Number), List<CheckEntry>> _everyBook;

    public CheckRegister(IEnumerable<CheckEntry> entries, Guid? book = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Book = book ?? Guid.Empty;
        All = [.. entries.OrderBy(e => e.Order).ThenBy(e => e.Id)];

        Entries = [.. All.Where(e => e.BookId == Book)];

        _byNumber = Entries.GroupBy(e => e.Number).ToDictionary(g => g.Key, g => g.ToList());
        _everyBook = All.GroupBy(e => (e.BookId, e.Number)).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>The book this register is of.</summary>
    public Guid Book { get; }

    /// <summary>Every entry in every book, in print order.</summary>
    public IReadOnlyList<CheckEntry> All { get; }

    /// <summary>The same entries, asked about <paramref name="book"/> instead, with the same floor.</summary>
    public CheckRegister InBook(Guid book) => new(All, book) { Floor = Floor };

    /// <summary>This book's entries, in print order.</summary>
    public IReadOnlyList<CheckEntry> Entries { get; }

    /// <summary>Every number this book has ever shown, in numerical order.</summary>
    public IReadOnlyList<long> Numbers => [.. _byNumber.Keys.Order()];

    /// <summary>The highest number this book has shown, printed or voided, or none.</summary>
    public long? Highest => _byNumber.Count == 0 ? null : _byNumber.Keys.Max();

    /// <summary>
    /// The number up to which checks may already have been printed elsewhere: a new check is not issued at or below it.
    /// </summary>
    public long Floor { get; init; }

    /// <summary>The floor as this book sees it: only the default book has one, every other book's is <c>0</c>.</summary>
    long BookFloor => Book != Guid.Empty ? 0 : Floor;

    /// <summary>The next number this book may print: one above the highest ever shown, or above the floor.</summary>
    public long? Next => BookFloor > Highest.GetValueOrDefault() ? BookFloor + 1 : Highest + 1;

    /// <summary>Everything that has happened to <paramref name="number"/>, in order.</summary>
    public IReadOnlyList<CheckEntry> History(long number) =>
        _byNumber.TryGetValue(number, out List<CheckEntry>? one) ? one : [];

    /// <summary>Whether <paramref name="number"/> has ever been printed or voided.</summary>
    public bool IsUsed(long number) => _byNumber.ContainsKey(number);

    /// <summary>
    /// Where <paramref name="number"/> stands: reprints change nothing, the last issue or void wins.
    /// </summary>
    public CheckState StateOf(long number)
    {
        CheckState state = CheckState.Unused;
        foreach (CheckEntry entry in History(number))
        {
            state = entry.Action switch
            {
                CheckAction.Issued => CheckState.Issued,
                CheckAction.Voided => CheckState.Voided,
                _ => state,
            };
        }

        return state;
    }

    /// <summary>The last issue entry of <paramref name="number"/>.</summary>
    public CheckEntry? IssueOf(long number) =>
        History(number).LastOrDefault(e => e.Action == CheckAction.Issued);

    /// <summary>The issues of <paramref name="number"/> made after its last void.</summary>
    public IReadOnlyList<CheckEntry> LiveIssues(long number) => Live(History(number));

    static IReadOnlyList<CheckEntry> Live(IReadOnlyList<CheckEntry> history)
    {
        int lastVoid = history.Select((e, i) => (e, i)).LastOrDefault(x => x.e.Action == CheckAction.Voided).i;
        int from = history.Any(e => e.Action == CheckAction.Voided) ? lastVoid + 1 : 0;

        return [.. history.Skip(from).Where(e => e.Action == CheckAction.Issued)];
    }

    /// <summary>
    /// Every check, across books, on which a payment is live: this book's first, then by number.
    /// More than one means the vendor could be paid twice.
    /// </summary>
    public IReadOnlyList<(Guid Book, long Number)> LiveChecksFor(string paysFor) =>
        [.. _everyBook.Where(kv => Live(kv.Value).Any(e => e.PaysFor == paysFor))
            .Select(kv => kv.Key)
            .OrderBy(k => k.Book != Book ? 1 : 0).ThenBy(k => k.Number)];

    /// <summary>Every number a payment is live on, across books, in numerical order.</summary>
    public IReadOnlyList<long> LiveNumbersFor(string paysFor) =>
        [.. LiveChecksFor(paysFor).Select(k => k.Number).Order()];

    /// <summary>The number a payment is live on: the first of <see cref="LiveChecksFor"/>, or none.</summary>
    public long? LiveNumberFor(string paysFor)
    {
        IReadOnlyList<(Guid Book, long Number)> all = LiveChecksFor(paysFor);
        return all.Count < 1 ? null : all[0].Number;
    }

    /// <summary>The book a payment is live in: the one its <see cref="LiveNumberFor"/> is printed under.</summary>
    public Guid? LiveBookFor(string paysFor)
    {
        IReadOnlyList<(Guid Book, long Number)> all = LiveChecksFor(paysFor);
        return all.Count < 1 ? null : all[0].Book;
    }

    /// <summary>
    /// The check number to show for a payment: <paramref name="planned"/> while the register has no entry for it,
    /// otherwise the number it is live on, or <i>none</i> when it is live nowhere.
    /// </summary>
    public string? NumberShown(string paysFor, string? planned)
    {
        if (!All.Any(e => e.PaysFor == paysFor))
        {
            return planned;
        }

        long? live = LiveNumberFor(paysFor);
        return live?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A posting with the check numbers of its advance or settlement payout lines set to what the register shows.
    /// The amounts are untouched.
    /// </summary>
    public AccountPosting WithPrintedNumbers(AccountPosting posting)
    {
        ArgumentNullException.ThrowIfNull(posting);

        if (posting.Lines.Any(l => l.Kind == AccountLineKind.Advance))
        {
            string paysFor = PostingKeys.Advance(posting.Id);
            return posting with
            {
                Lines = [.. posting.Lines.Select(l => l.Kind != AccountLineKind.Advance
                    ? l
                    : l with { CheckNumber = NumberShown(paysFor, l.CheckNumber) })],
            };
        }

        if (posting.Key is { } key && posting.Lines.Any(l => l.Kind == AccountLineKind.SettlementPayout))
        {
            return posting with
            {
                Lines = [.. posting.Lines.Select(l => l.Kind != AccountLineKind.SettlementPayout
                    ? l
                    : l with { CheckNumber = NumberShown(key, l.CheckNumber) })],
            };
        }

        return posting;
    }

    /// <summary>Every number this book has printed or voided, with where it stands now, in numerical order.</summary>
    public IReadOnlyList<CheckRegisterLine> Lines() =>
        [.. Numbers.Select(n =>
        {
            var history = History(n);
            CheckState state = StateOf(n);
            return new CheckRegisterLine(
                n,
                state,
                IssueOf(n),
                state == CheckState.Voided ? history.Last(e => e.Action == CheckAction.Voided) : null,
                history.Count(e => e.Action == CheckAction.Reprinted),
                history);
        })];

    /// <summary>
    /// The runs of numbers between the lowest and highest shown that this book has never shown, as inclusive ranges.
    /// </summary>
    public IReadOnlyList<(long From, long To)> Gaps()
    {
        List<(long From, long To)> gaps = [];
        IReadOnlyList<long> seen = Numbers;
        for (int i = 1; i < seen.Count; i++)
        {
            if (seen[i] - seen[i - 1] > 1)
            {
                gaps.Add((seen[i - 1] + 1, seen[i] - 1));
            }
        }

        return gaps;
    }

    /// <summary>Every number issued twice, issued or printed after a void, and every payment live on more than one check.</summary>
    public IReadOnlyList<CheckCollision> Collisions()
    {
        List<CheckCollision> found = [];

        foreach (long number in Numbers)
        {
            IReadOnlyList<CheckEntry> history = History(number);

            List<CheckEntry> issued = history.Where(e => e.Action == CheckAction.Issued).ToList();
            if (issued.Count > 1)
            {
                found.Add(new(
                    CheckCollisionKind.NumberIssuedTwice,
                    number,
                    issued,
                    $"Check {number} was issued {issued.Count} times: "
                        + string.Join("; ", issued.Select(Describe))
                        + ". Only one sheet of stock has that number - void the wrong one and print it again on a new number."));
            }

            CheckEntry? firstVoid = history.FirstOrDefault(e => e.Action == CheckAction.Voided);
            CheckEntry? issuedAfterVoid = firstVoid is not null
                ? issued.FirstOrDefault(i => i.Order.CompareTo(firstVoid.Order) > 0)
                : null;
            if (firstVoid is not null && issuedAfterVoid is not null)
            {
                found.Add(new(
                    CheckCollisionKind.IssuedAfterVoid,
                    number,
                    [firstVoid, issuedAfterVoid],
                    $"Check {number} was voided on {firstVoid.By.StationName} ({Day(firstVoid.By.Day)}) and issued on {issuedAfterVoid.By.StationName} ({Describe(issuedAfterVoid)})."
                        + " A voided number is never used - void it again and print that check on a new number."));
            }

            (CheckEntry v, IReadOnlyList<CheckEntry> prints)? torn = PrintedAcrossVoid(history);
            if (torn is (var stolen, var printed))
            {
                CheckEntry lastPrint = printed[^1];
                found.Add(new(
                    CheckCollisionKind.PrintedAcrossVoid,
                    number,
                    [stolen, .. printed],
                    $"Check {number} was voided on {stolen.By.StationName} ({Day(stolen.By.Day)}) and "
                        + $"{(lastPrint.Action == CheckAction.Reprinted ? "printed again" : "printed")} on {lastPrint.By.StationName} "
                        + $"({Describe(lastPrint)}), neither register seeing the other's. The number stays void in the books, but that paper may be in "
                        + "someone's hands: get it back, or stop it at the bank, before the vendor's check is printed again on a new number."));
            }
        }

        foreach (var group in _everyBook.Values.SelectMany(Live).Where(e => e.PaysFor is not null)
                                .GroupBy(e => e.PaysFor!, StringComparer.Ordinal)
                                .Where(g => g.Select(e => (e.BookId, e.Number)).Distinct().Count() > 1))
        {
            List<CheckEntry> printed = group.OrderBy(e => e.Number).ToList();
            found.Add(new(
                CheckCollisionKind.PaidTwice,
                printed[0].Number,
                printed,
                $"{printed[0].DealerCode}'s {Paying(printed[0])} check is live as "
                    + string.Join(" and ", printed.Select(c => $"{c.Number} ({c.By.StationName})"))
                    + ". The vendor would be paid twice - void every one but the check they were given."));
        }

        return [.. found.OrderBy(c => c.Number).ThenBy(c => c.Kind)];
    }

    /// <summary>
    /// The first void of a number that was breached, with every print made on the number that no void had seen:
    /// a reprint after a void, or any print a later stamped void did not see. <i>None</i> when there is no such print.
    /// </summary>
    /// <param name="history">The number's history, in order.</param>
    static (CheckEntry Voided, IReadOnlyList<CheckEntry> Printed)? PrintedAcrossVoid(IReadOnlyList<CheckEntry> history)
    {
        List<CheckEntry> voids = history.Where(e => e.Action == CheckAction.Voided).ToList();
        if (voids.Count == 0)
        {
            return null;
        }

        List<CheckEntry> unseen = [];
        CheckEntry? stolen = null;
        CheckEntry? lastVoid = null;
        foreach (CheckEntry entry in history)
        {
            if (entry.Action == CheckAction.Voided)
            {
                lastVoid = entry;
                continue;
            }

            CheckEntry? breached = entry.Action == CheckAction.Reprinted ? lastVoid : null;
            if (entry.Action == CheckAction.Issued)
            {
                lastVoid = null;
            }

            breached ??= voids.FirstOrDefault(v =>
                v.SeenPrints is not null && v.Order.CompareTo(entry.Order) > 0 && !HasSeen(v, entry));
            if (breached is not null && !voids.Any(v => HasSeen(v, entry)))
            {
                unseen.Add(entry);
                stolen ??= breached;
            }
        }

        return stolen is not null ? (stolen, unseen) : null;
    }

    /// <summary>
    /// Every void in <paramref name="adding"/> with its <see cref="CheckEntry.SeenPrints"/> set to the ids of the
    /// entries at its book and number, in this register and earlier in <paramref name="adding"/>, that are not voids.
    /// Other entries are returned unchanged.
    /// </summary>
    public IReadOnlyList<CheckEntry> Stamped(IReadOnlyList<CheckEntry> adding)
    {
        ArgumentNullException.ThrowIfNull(adding);

        List<CheckEntry> stamped = new(adding.Count);
        foreach (CheckEntry entry in adding)
        {
            List<Guid> at = [];
            at.AddRange(All.Concat(stamped).Where(x =>
                    x.BookId == entry.BookId && x.Number == entry.Number && x.Action != CheckAction.Voided)
                .Select(x => x.Id));
            SeenPrints seen = new(at);
            stamped.Add(entry.Action != CheckAction.Voided ? entry : entry with { SeenPrints = seen });
        }

        return stamped;
    }

    /// <summary>What is wrong with applying <paramref name="adding"/> to this register, or <i>none</i>.</summary>
    public string? Refuse(IReadOnlyList<CheckEntry> adding) => Refusal(adding)?.Reason;

    /// <summary>
    /// What is wrong with applying <paramref name="adding"/> to this register, one entry at a time: the reason, the
    /// entry refused, and whether it was a well-formed new issue refused on a number already in use.
    /// </summary>
    public (string Reason, CheckEntry Entry, bool Rule)? Refusal(IReadOnlyList<CheckEntry> adding)
    {
        ArgumentNullException.ThrowIfNull(adding);

        CheckRegister to = this;
        foreach (CheckEntry entry in adding)
        {
            string? refused = to.RefuseOne(entry);
            if (refused is not null)
            {
                bool rule = entry.Action == CheckAction.Issued
                    && CheckWords.CanWrite(entry.Amount)
                    && !string.IsNullOrWhiteSpace(entry.Payee)
                    && !string.IsNullOrWhiteSpace(entry.DealerCode)
                    && to.All.All(x => x.Id != entry.Id)
                    && to.InBook(entry.BookId).StateOf(entry.Number) != CheckState.Unused;
                return (refused, entry, rule);
            }

            to = to.With([entry with { Order = new(long.MaxValue, int.MaxValue, to.All.Count) }]);
        }

        return null;
    }

    /// <summary>This register with these entries added.</summary>
    public CheckRegister With(IEnumerable<CheckEntry> more)
    {
        List<CheckEntry> existing = [];
        existing.AddRange(All);
        existing.AddRange(more);
        return new([.. existing], Book) { Floor = Floor };
    }

    string? RefuseOne(CheckEntry entry)
    {
        if (entry.BookId != Book)
        {
            return InBook(entry.BookId).RefuseOne(entry);
        }

        if (entry.Number is < 1 or > LargestNumber)
        {
            return "A check number is a whole number above zero, up to nine digits.";
        }

        if (All.Any(x => x.Id == entry.Id))
        {
            return "That entry is already in the check register.";
        }

        CheckState state = StateOf(entry.Number);
        switch (entry.Action)
        {
            case CheckAction.Issued:
                if (!CheckWords.CanWrite(entry.Amount))
                {
                    return "A check is written for an amount above zero, in whole cents.";
                }

                if (string.IsNullOrWhiteSpace(entry.Payee) || string.IsNullOrWhiteSpace(entry.DealerCode))
                {
                    return "A check needs a payee.";
                }

                if (state == CheckState.Voided)
                {
                    return $"Check {entry.Number} was voided; a voided number is never used again.";
                }

                if (state == CheckState.Issued)
                {
                    CheckEntry existing = IssueOf(entry.Number)!;
                    return $"Check {entry.Number} is already used: {Describe(existing)}.";
                }

                if (entry.Number <= BookFloor)
                {
                    return $"Check {entry.Number} may have been printed on the old computer after its backup (checks up to {BookFloor} were "
                        + $"found printed): it could be in someone's hands. Use a number above {BookFloor}, or void it (F8).";
                }

                if (entry.PaysFor is { } paysFor && LiveNumberFor(paysFor) is { } live)
                {
                    return $"{entry.DealerCode}'s {Paying(entry)} check is already printed as {live}. Reprint it, or void it first.";
                }

                return null;

            case CheckAction.Reprinted:
                if (state == CheckState.Voided)
                {
                    return $"Check {entry.Number} is void; it cannot be printed again.";
                }

                if (state != CheckState.Issued)
                {
                    return $"Check {entry.Number} was never printed, so there is nothing to reprint.";
                }

                CheckEntry was = IssueOf(entry.Number)!;
                return was.PaysFor != entry.PaysFor || was.Amount != entry.Amount || was.DealerCode != entry.DealerCode
                    ? $"A reprint of check {entry.Number} must be the same check ({Describe(was)})."
                    : null;

            case CheckAction.Voided:
                if (string.IsNullOrWhiteSpace(entry.Note))
                {
                    return "Say why the check is void.";
                }

                return state == CheckState.Voided ? $"Check {entry.Number} is already void." : null;
        }

        return $"Unknown check action {entry.Action}.";
    }

    /// <summary>Who a check was made out to, how much it was for, when, and on which station.</summary>
    public static string Describe(CheckEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return $"to {entry.DealerCode} {entry.Payee} for {Money.Format(entry.Amount)}, {Day(entry.CheckDate ?? entry.By.Day)} on {entry.By.StationName}";
    }

    static string MonthName(string? month) =>
        BillingMonth.TryParse(month, out BillingMonth bill) ? bill.Name : (month ?? "settlement");

    /// <summary>What an entry's check is for: an advance or a month's settlement.</summary>
    public static string Paying(CheckEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.PaysFor?.StartsWith("advance:", StringComparison.Ordinal) == true
            ? $"advance ({MonthName(entry.Month)})"
            : $"{MonthName(entry.Month)} settlement";
    }

    static string Day(DateOnly day) => day.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>An empty register.</summary>
    public static CheckRegister Empty { get; } = new([]);

    /// <summary>
    /// Whether the void <paramref name="v"/> had seen <paramref name="print"/>: by its stamped
    /// <see cref="CheckEntry.SeenPrints"/> when it has them, otherwise by whether the print came before it.
    /// </summary>
    internal static bool HasSeen(CheckEntry v, CheckEntry print) =>
        v.SeenPrints is { } seen ? seen.Ids.Contains(print.Id) : print.Order.CompareTo(v.Order) < 0;
}
