using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;

namespace JalmeTia.Data;

/// <summary>
/// The vendor-account book on top of the repositories: booking the rent and the late
/// fees, the month-end settlement and its checks, the 1099 report, and taking payments,
/// charges, deposits and reversals on account.
/// </summary>
public sealed class DealerAccountBook(IDealerAccountRepository accounts, IBoothRepository booths,
    ISaleRepository sales, IDealerRepository dealers, ICorrectionRepository corrections,
    Func<StoreSettings> store, ICheckRegisterRepository? checks = null,
    ICommissionHistoryRepository? commissions = null, Func<DayLocks>? locks = null)
{
    public DealerAccountSettings Settings => store().DealerAccounts;

    /// <summary>
    /// Why a vendor's check is held back from printing, or null when it is not held.
    /// </summary>
    public Func<string, string>? HeldChecks { get; init; }

    public IDealerAccountRepository Accounts => accounts;
    public IBoothRepository Booths => booths;

    /// <summary>One vendor's account: what he is owed or owes, booth by booth.</summary>
    public DealerLedger Ledger(string dealerCode) => DealerLedger.For(dealerCode, Shown(accounts.For(dealerCode)));

    public IReadOnlyList<AccountPosting> Postings() => Shown(accounts.All());

    /// <summary>All vendors' accounts, in code order.</summary>
    public IReadOnlyList<DealerLedger> Ledgers()
    {
        var all = Postings();
        // Codes are made distinct ignoring case and then ordered ordinally. Codes that differ only
        // in case become one ledger, and the ledger keeps whichever spelling came first.
        return all.Select(p => p.DealerCode).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal)
            .Select(code => DealerLedger.For(code, all)).ToList();
    }

    /// <summary>Postings booked twice over the same thing.</summary>
    public IReadOnlyList<DuplicatePosting> Duplicates() => DealerLedger.Duplicates(accounts.All());

    /// <summary>
    /// Book the month's rent (one per booth that has a vendor), safe to run twice; what was
    /// booked now, in booth order (empty when there was nothing to book).
    /// </summary>
    public IReadOnlyList<AccountPosting> ChargeRent(BillingMonth month, PostedBy by) =>
        accounts.Post(RentRun.Plan(month, booths.Current(), accounts.All(), Settings, by, () => NewId(by), TermsFor()));

    /// <summary>
    /// Each vendor's own terms, looked up by code: taken fresh on each run, never stored
    /// on the line.
    /// </summary>
    public Func<string, VendorTerms> TermsFor()
    {
        var options = Settings.VendorOptions;
        // One catalogue per run; the first entry for a code wins.
        var onFile = new Dictionary<string, Dealer>(Dealer.CodeComparer);
        // An empty search string is used here to read the whole catalogue. TryAdd keeps the first
        // entry when a code appears twice, so a duplicate never throws.
        foreach (var entry in dealers.Search(string.Empty)) onFile.TryAdd(entry.Code, entry);
        // A code with no catalogue entry passes null to the options, and For then answers with the
        // default terms.
        return code => options.For(onFile.GetValueOrDefault(code));
    }

    /// <summary>One vendor's own terms, on his fresh catalogue entry.</summary>
    public VendorTerms TermsOf(string dealerCode) => Settings.VendorOptions.For(dealers.Find(dealerCode));

    /// <summary>Book the late fees that are due now; what was booked.</summary>
    public IReadOnlyList<AccountPosting> ChargeLateFees(PostedBy by) =>
        accounts.Post(LateFeeRun.Plan(accounts.All(), Settings, by, () => NewId(by), TermsFor()));

    /// <summary>
    /// Today's due postings (the rent the day tells and the overdue fees), safe to run every
    /// time: the rent waits for its day, the fees for their date.
    /// </summary>
    public IReadOnlyList<AccountPosting> RunDue(PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(by);
        var month = BillingMonth.Of(by.Day);
        var posted = new List<AccountPosting>();
        // The rent is booked only on the day the settings call for it. The late fees are checked
        // on every run, so running this at every start of day is harmless.
        if (RentRun.IsDue(month, by.Day, Settings)) posted.AddRange(ChargeRent(month, by));
        posted.AddRange(ChargeLateFees(by));
        return posted;
    }

    /// <summary>
    /// What the month would bill in rent (for the settlement report): the plan, nothing
    /// booked, ordered after every booked entry.
    /// </summary>
    public IReadOnlyList<AccountPosting> PlannedRent(BillingMonth month, PostedBy by) =>
        [.. RentRun.Plan(month, booths.Current(), accounts.All(), Settings, by, () => NewId(by), TermsFor()).Select(p => p with { Order = new EntryOrder(long.MaxValue - 1, 0, 0) })];

    /// <summary>The 1099 worksheet for a year, from the postings and the vendor catalogue.</summary>
    public Year1099 Form1099(int year) => Year1099.For(year, accounts.All(), dealers.Search(string.Empty), Settings.Form1099);

    /// <summary>Every change to what the mall takes on sales, registered when it was made.</summary>
    public CommissionHistory Commissions() => new(commissions?.All() ?? []);

    /// <summary>The month's settlement as posted: read off the postings, no recompute.</summary>
    public MonthEndSettlement PostedSettlement(BillingMonth month) =>
        MonthEndSettlement.Posted(month, Postings(), dealers.Search(string.Empty));

    /// <summary>
    /// Work out the month's settlement without posting anything: the booked postings
    /// plus the planned rent, over the month's sales audit.
    /// </summary>
    public MonthEndSettlement PreviewSettlement(BillingMonth month, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(by);
        var boothList = booths.Current();
        IReadOnlyList<AccountPosting> onFile = accounts.All();
        var planned = PlannedRent(month, by);
        var window = new ReportPeriod(month.First, month.Last, month.Name);
        IReadOnlyList<Dealer> catalogue = dealers.Search(string.Empty);
        // The commission rules as they stood in the month.
        var history = Commissions();
        // The dealers and the commission rule are taken as they stood in the month, not as they
        // stand now. A change made after the month does not alter its settlement.
        var audit = sales.AuditFor(window,
            history.DealersFor(month, catalogue), history.RuleFor(month, store().Commission), corrections.All());
        return MonthEndSettlement.For(month, audit, catalogue, boothList, [.. onFile, .. planned],
            Settings, by, () => NewId(by));
    }

    /// <summary>
    /// Post a previewed settlement: it is worked out again and compared with the preview,
    /// its check numbers are checked against the register, then the month's rent and the
    /// settlement postings are booked.
    /// </summary>
    public IReadOnlyList<AccountPosting> PostSettlement(MonthEndSettlement preview, string firstCheckNumber, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(by);

        // The fingerprint covers every figure a vendor sees on the settlement screen, with the
        // check number included. Each value is formatted with the invariant culture, so the same
        // amounts always give the same string whatever the register's locale.
        static string Figures(MonthEndSettlement s) => string.Join(";",
            s.Dealers.Select(d => FormattableString.Invariant($"{d.DealerCode}:{d.Sales.NetDue}:{d.CardFee}:{d.Deduction}:{d.Check}:{d.CheckNumber}")));

        // What the screen showed (one more late fee could have come due since: always run again).
        var confirmed = PreviewSettlement(preview.Month, by).WithCheckNumbers(firstCheckNumber);
        if (confirmed.Problem is { } fault) throw new InvalidOperationException(fault);
        if (Figures(confirmed) != Figures(preview))
            throw new InvalidOperationException("The figures changed since the preview (a sale or a payment arrived). Look at the preview again, then post.");
        // Refuse a check number the register already holds.
        var taken = CheckRegister();
        foreach (var due in confirmed.Dealers.Where(d => d.CheckNumber is not null))
        {
            // Only plain digit strings are compared with the register, because NumberStyles.None
            // rejects signs, spaces and separators. A number that does not parse passes this check
            // unchanged.
            if (long.TryParse(due.CheckNumber, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var asNumber)
                && taken.IsUsed(asNumber))
                throw new InvalidOperationException(
                    $"Check {asNumber} is already in the check register. Give the first number of the stock loaded (F4); the next after the highest used is {taken.Next}.");
        }
        // The rent is booked first, so a rent line that was only planned at preview time becomes a
        // real posting alongside the settlement. ChargeRent does nothing for booths already
        // billed, so posting after RunDue does not bill the rent twice.
        var posted = new List<AccountPosting>(ChargeRent(preview.Month, by));
        posted.AddRange(accounts.Post(confirmed.Postings));
        return posted;
    }

    /// <summary>The check register, for one book or for all of them.</summary>
    public CheckRegister CheckRegister(Guid? book = null) => new(checks?.All() ?? [], book) { Floor = checks?.Floor ?? 0 };

    /// <summary>The check books set up for the vendor accounts.</summary>
    public IReadOnlyList<CheckBook> CheckBooks() => Settings.Books;

    /// <summary>The month's vendor checks not yet printed, read off the posted settlement.</summary>
    public IReadOnlyList<CheckDue> ChecksDue(BillingMonth month, Guid? book = null) =>
        CheckRuns.Due(PostedSettlement(month), CheckRegister(book));

    /// <summary>
    /// Print the month's checks, starting at <paramref name="first"/>, and record the
    /// printed checks.
    /// </summary>
    public CheckPlan PrintChecks(BillingMonth month, long first, PostedBy by, Guid? book = null)
       => Record(CheckRuns.PrintAll(PostedSettlement(month), CheckRegister(book), first, Context(by, book), HeldChecks));

    /// <summary>
    /// Reprint checks already printed, from a number on, under their own numbers or
    /// under new ones, and record them.
    /// </summary>
    public CheckPlan ReprintChecks(BillingMonth month, long from, ReprintNumbers mode, long? firstNew,
        string note, PostedBy by, Guid? book = null)
       => Record(CheckRuns.Reprint(PostedSettlement(month), CheckRegister(book), from, mode, firstNew, note,
           Context(by, book), HeldChecks));

    /// <summary>
    /// Print one vendor check for the settlement posting it pays for, under the given
    /// number or the next, and record it.
    /// </summary>
    public CheckPlan PrintOneCheck(BillingMonth month, string paysFor, long? number, ReprintNumbers mode, string note,
        PostedBy by, Guid? book = null)
       => Record(CheckRuns.One(PostedSettlement(month), CheckRegister(book), paysFor, number, mode, note, Context(by, book), HeldChecks));

    /// <summary>Void the check with this number and record it.</summary>
    public CheckPlan VoidCheck(long number, string note, PostedBy by, Guid? book = null)
        => Record(CheckRuns.Void(CheckRegister(book), number, note, Context(by, book)));

    /// <summary>
    /// Give a vendor an advance (Settings &gt; Vendor accounts): the advance is posted on
    /// her account and its check recorded together, under the given number or the next.
    /// </summary>
    public (AccountPosting Posting, CheckPlan Plan) GiveAdvance(string dealerCode, decimal amount,
        long? number, string note, PostedBy by, Guid? book = null)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (!Settings.Advances) throw new InvalidOperationException("Advance checks are off for this company (Settings > Vendor accounts).");
        var ctx = Context(by, book);
        var dealer = dealers.Find(dealerCode) ?? throw new ArgumentException($"There is no vendor {dealerCode}.", nameof(dealerCode));
        // A held vendor gets no advance, for the same reason the settlement check would not print.
        if (HeldChecks?.Invoke(dealer.Code) is { } fault)
            throw new InvalidOperationException($"{dealer.Code}'s check is not printed: {fault}");
        Positive(amount, "The advance");
        var register = CheckRegister(book);
        // With no number given, the check takes the register's next number. On an empty register
        // there is no next, so the caller has to supply one.
        var cheque = number ?? register.Next ?? throw new InvalidOperationException("Give the check's number: none has been used yet.");
        var posting = Advances.Posting(NewId(by), dealer.Code, amount, cheque, note, by);
        var plan = CheckRuns.Advance(posting, dealer.Name, register, cheque, ctx);
        // The advance posting and its check entries are recorded in one call. That way a posting
        // never exists without its check, and a check never exists without its posting.
        var (posted, entries) = (checks ?? throw new InvalidOperationException("This register has no check register.")).RecordWithPostings(accounts, [posting], plan.Entries);
        // The posting is a single advance, so exactly one comes back from the record.
        return (posted.Single(), plan with { Entries = entries });
    }

    /// <summary>The context a printed check carries: the admin PIN is required; the store's name, the vendor's address and the book.</summary>
    CheckContext Context(PostedBy by, Guid? book = null)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (!by.AdminPinEntered) throw new InvalidOperationException("Vendor checks need the admin PIN.");
        return new CheckContext(by, store().StoreName, () => NewId(by))
        {
            // On the cheque itself, read off the catalogue fresh at printing.
            AddressOf = code => dealers.Find(code)?.MailingLines ?? [],
            // Guid.Empty stands for "no book chosen" on the context.
            Book = book ?? Guid.Empty,
        };
    }

    /// <summary>Record what a run printed; return the plan with the entries recorded.</summary>
    CheckPlan Record(CheckPlan plan) =>
        (checks ?? throw new InvalidOperationException("This register has no check register."))
        .Record(plan.Entries) is var recorded ? plan with { Entries = recorded } : plan;

    /// <summary>The postings with the numbers of the checks printed for them.</summary>
    IReadOnlyList<AccountPosting> Shown(IReadOnlyList<AccountPosting> postings)
    {
        if (checks is null) return postings;
        var register = CheckRegister();
        // When the register holds no checks, the list is returned as it is, with no work done on
        // it.
        return register.All.Count == 0 ? postings
            : [.. postings.Select(register.WithPrintedNumbers)];
    }

    /// <summary>Take a payment on account.</summary>
    public AccountPosting TakePayment(string dealerCode, Tender tender, PostedBy by, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(tender);
        var code = KnownDealer(dealerCode);
        Positive(tender.Amount, "The payment");
        // A card payment needs the terminal's approval, unless it went through a separate card machine.
        if (tender.Kind == TenderKind.Card && tender.Card is null && !tender.SeparateMachine)
            throw new ArgumentException(
                "A card payment needs the terminal's approval (brand, last four, reference), or the separate card machine's.", nameof(tender));
        var line = new AccountLine(AccountLineKind.Payment, tender.Amount, "Payment on account") { Tender = tender };
        return accounts.Post([new AccountPosting(NewId(by), code, by.Day, by, Blank(note), [line])]).Single();
    }

    /// <summary>
    /// A one-off charge or credit (Settings &gt; Vendor accounts): a note is required,
    /// and running the same one again under its key is answered with what is already there.
    /// </summary>
    public AccountPosting PostOneOff(string dealerCode, bool credit, decimal amount, string note,
        PostedBy by, string? key = null)
    {
        if (!Settings.OneOffCharges) throw new InvalidOperationException("One-off charges and credits are off for this company (Settings > Vendor accounts).");
        var code = KnownDealer(dealerCode);
        Positive(amount, credit ? "The credit" : "The charge");
        var words = Required(note);
        var line = new AccountLine(credit ? AccountLineKind.Credit : AccountLineKind.Charge, amount,
            (credit ? "Credit: " : "Charge: ") + words);
        var posted = accounts.Post([new AccountPosting(NewId(by), code, by.Day, by, words, [line]) { Key = key }]);
        // If the post returns nothing, this key was already on file. The entry already there is
        // returned instead of a second charge. The key is compared ordinally, so case matters.
        return posted.Count == 1
            ? posted[0]
            : DealerLedger.Effective(accounts.All()).First(p => string.Equals(p.Key, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Move a security deposit (Settings &gt; Vendor accounts): taken, returned (by check
    /// to the vendor), or applied to a balance owed: never more than is held (or the
    /// balance); returning the rest is a second step.
    /// </summary>
    public AccountPosting PostDeposit(string dealerCode, AccountLineKind kind, decimal amount, string note, PostedBy by,
        string? checkNumber = null)
    {
        if (!Settings.Deposits) throw new InvalidOperationException("Security deposits are off for this company (Settings > Vendor accounts).");
        if (kind is not (AccountLineKind.DepositHeld or AccountLineKind.DepositReturned or AccountLineKind.DepositApplied))
            throw new ArgumentException("Not a deposit.", nameof(kind));
        var code = KnownDealer(dealerCode);
        Positive(amount, "The deposit");
        var words = Required(note);
        var ledger = Ledger(code);
        var held = ledger.DepositHeld;
        // Only a new deposit may exceed what is held. A return or an application is capped at the
        // held amount, so the deposit never goes below zero.
        if (kind != AccountLineKind.DepositHeld && amount > held)
            throw new InvalidOperationException($"Only {Money.Format(held)} is held for {code}.");
        // Applying a deposit is also capped at the balance owed. For example, with 300.00 held and
        // 120.00 owed, only 120.00 may be applied, and the other 180.00 goes back by a separate
        // return.
        if (kind == AccountLineKind.DepositApplied && amount > ledger.Balance)
            throw new InvalidOperationException(ledger.Balance <= 0
                ? $"{code} owes nothing: return the deposit by check instead."
                : $"{code} owes only {Money.Format(ledger.Balance)}: apply that much, and return the rest of the deposit by check.");
        var title = kind switch
        {
            AccountLineKind.DepositHeld => "Security deposit",
            AccountLineKind.DepositReturned => "Security deposit returned",
            _ => "Security deposit applied to the balance",
        };
        var line = new AccountLine(kind, amount, title)
        {
            CheckNumber = kind == AccountLineKind.DepositReturned && !string.IsNullOrWhiteSpace(checkNumber)
                ? checkNumber.Trim() : null,
        };
        return accounts.Post([new AccountPosting(NewId(by), code, by.Day, by, words, [line])]).Single();
    }

    /// <summary>
    /// Post one counter-posting over an entry that counts on the account; a reversal and
    /// an entry already reversed are refused.
    /// </summary>
    public AccountPosting Reverse(Guid postingId, string note, PostedBy by)
    {
        var words = Required(note);
        var onFile = accounts.All();
        // Only entries that count on the account may be reversed. An entry already voided or
        // reversed in effect is not found here.
        var target = DealerLedger.Effective(onFile).FirstOrDefault(p => p.Id == postingId)
            ?? throw new InvalidOperationException("That entry is not on the account (or does not count).");
        if (target.Reverses is not null) throw new InvalidOperationException("A reversal is not reversed. Enter the original again instead.");
        // This looks at all postings, not only those that count, so a second reversal of the same
        // entry is refused.
        if (onFile.Any(p => p.Reverses == postingId)) throw new InvalidOperationException("That entry has already been reversed.");
        // An advance whose check is still live is refused until the check is voided.
        if (target.Lines.Any(l => l.Kind == AccountLineKind.Advance)
            && CheckRegister().LiveNumberFor(PostingKeys.Advance(target.Id)) is { } live)
            throw new InvalidOperationException(FormattableString.Invariant(
                $"The advance's check {live} is still live: void it first (F11 C, F8), then reverse the advance."));
        return accounts.Post([target.ReversedBy(NewId(by), by.Day, by, words)]).Single();
    }

    /// <summary>Every payment taken on account, with the day it counts on where a locked day moved it.</summary>
    public IReadOnlyList<DealerPaymentTaken> PaymentsTaken()
    {
        var closed = locks?.Invoke();
        var taken = new List<DealerPaymentTaken>();
        taken.AddRange(DealerLedger.Effective(accounts.All()).SelectMany(p => p.Lines
            .Where(l => l.Kind == AccountLineKind.Payment && l.Tender is not null)
            .Select(l => new DealerPaymentTaken(p.By.At, p.By.StationName, p.DealerCode, l.Tender!, p.Order.Register) { CountsOn = closed?.Moved(p.By.At, p.Order) })));
        return taken;
    }

    string KnownDealer(string dealerCode) =>
        dealers.Find(dealerCode)?.Code ?? throw new ArgumentException($"There is no vendor {dealerCode}.", nameof(dealerCode));

    static void Positive(decimal amount, string what)
    {
        // The amount must be above zero and in whole cents. For example, 10.005 fails because it
        // differs from its rounded value.
        if (amount <= 0 || amount != Money.Round(amount))
            throw new ArgumentException($"{what} must be an amount above zero, in whole cents.", nameof(amount));
    }

    // A note must say why.
    static string Required(string? note) =>
        string.IsNullOrWhiteSpace(note) ? throw new ArgumentException("Say why: a note is required.", nameof(note)) : note.Trim();

    /// <summary>
    /// A blank note is stored as null rather than as empty text.
    /// </summary>
    static string? Blank(string? note) => string.IsNullOrWhiteSpace(note) ? null : note.Trim();

    // Time-ordered ids, at the posting's own clock.
    static Guid NewId(PostedBy by) => Guid.CreateVersion7(by.At);
}
