using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Checks;

/// <summary>The checks a posted settlement owes, and the plans that print,
/// print again or void them.</summary>
public static class CheckRuns
{
  /// <summary>Every check the posted settlement owes, with its number and
  /// checkbook once printed. Empty when there is nothing to print.</summary>
  public static IReadOnlyList<CheckDue> Due(MonthEndSettlement posted, CheckRegister register)
  {
    ArgumentNullException.ThrowIfNull(posted);
    ArgumentNullException.ThrowIfNull(register);
    var due = new List<CheckDue>();
    // Only rows with a positive check and a posting key count. The key ties a row to the register,
    // so its live number and checkbook are looked up by that key.
    due.AddRange(
      from d in posted.Dealers
      where d.Check > 0 && d.Posting?.Key is not null
      select new CheckDue(d, d.Posting.Key!, register.LiveNumberFor(d.Posting.Key!))
        { Book = register.LiveBookFor(d.Posting.Key!) });
    return due.AsReadOnly();
  }

  /// <summary>Print every check still owed, numbering them from <paramref name="first"/>.
  /// Nothing is printed until every number is known to be free.</summary>
  public static CheckPlan PrintAll(MonthEndSettlement posted, CheckRegister register,
    long first, CheckContext context, Func<string, string>? held = null)
  {
    ArgumentNullException.ThrowIfNull(context);
    var due = Due(posted, register);
    if (due.Count == 0)
      throw new InvalidOperationException($"{posted.Month.Name} has no checks to print: every vendor's check is 0.");

    // Checks already printed are left out here; printing them again goes through Reprint or One.
    var todo = due.Where(d => !d.Printed).ToList();
    if (todo.Count == 0)
      throw new InvalidOperationException($"Every {posted.Month.Name} check is printed ({string.Join(", ", due.Select(d => d.Number))}). F6 reprints them.");

    // Checks that may not print are set aside, with the reason why.
    var heldOut = HeldOut(todo, held);
    // Held checks take no number, so the paper checks number on without gaps. With three due and
    // the middle one held, they take first and first + 1.
    var paper = todo.Where(d => !heldOut.ContainsKey(d.PaysFor)).ToList();
    if (paper.Count == 0)
      throw new InvalidOperationException(string.Join(" ", heldOut.Values));

    // Every number the run will take is tested before any entry is built. Five checks from 1200
    // test 1200 through 1204, and one used number stops the whole run.
    for (var n = first; n < first + paper.Count; n++)
      if (register.IsUsed(n))
        throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
          $"Check {n} is already used ({Used(register, n)}), so {paper.Count} checks cannot start at {first}. " +
          $"Check which number is on the stock loaded; the next after the highest used is {register.Next}."));

    var run = context.NewId();
    var entries = new List<CheckEntry>();
    var printed = new List<PrintedCheck>();
    var number = first;
    foreach (var d in paper)
    {
      var check = Make(d.Row, number, context.CheckDate, context);
      entries.Add(Entry(CheckAction.Issued, check, d.PaysFor, context, run, null));
      printed.Add(check);
      number++;
    }
    // Refused runs last on the whole plan, so a register refusal throws before any check is handed
    // back to print; the held reasons ride along on the plan that does print.
    return Refused(register, new CheckPlan(entries, printed)) with { Held = [.. heldOut.Values] };
  }

  /// <summary>
  /// The reason each of the given checks may not print, keyed by what it pays for.
  /// </summary>
  static Dictionary<string, string> HeldOut(IEnumerable<CheckDue> due, Func<string, string>? held) =>
    held is null
      ? []
      : due.Select(d => (d.PaysFor, d.Row.DealerCode, Reason: held(d.Row.DealerCode)))
          .Where(x => x.Reason is not null)
          .ToDictionary(x => x.PaysFor, x => x.DealerCode + "'s check is not printed: " + x.Reason!, StringComparer.Ordinal);

  /// <summary>Print again the checks printed from <paramref name="from"/> on, in
  /// this checkbook.</summary>
  public static CheckPlan Reprint(MonthEndSettlement posted, CheckRegister register,
    long from, ReprintNumbers mode, long? firstNew, string? note, CheckContext context,
    Func<string, string>? held = null)
  {
    ArgumentNullException.ThrowIfNull(context);
    // Only this checkbook's printed checks are taken, in number order, so reprints and new numbers
    // follow the order they were first printed in.
    var printed = Due(posted, register)
      .Where(d => d.Printed && d.Book == register.Book && d.Number >= from)
      .OrderBy(d => d.Number).ToList();
    if (printed.Count == 0)
      throw new InvalidOperationException($"No printed {posted.Month.Name} check in this checkbook has a number from {from} on.");
    var heldOut = HeldOut(printed, held);
    var paper = printed.Where(d => !heldOut.ContainsKey(d.PaysFor)).ToList();
    if (paper.Count == 0)
      throw new InvalidOperationException(string.Join(" ", heldOut.Values));
    return Again(register, paper, mode, firstNew, note, context) with { Held = [.. heldOut.Values] };
  }

  /// <summary>Print, or print again, one vendor's check. Printing one whose check
  /// was never printed takes <paramref name="number"/>, or the next number when
  /// none is given.</summary>
  public static CheckPlan One(MonthEndSettlement posted, CheckRegister register, string paysFor,
    long? number, ReprintNumbers mode, string? note, CheckContext context,
    Func<string, string>? held = null)
  {
    ArgumentNullException.ThrowIfNull(context);
    var due = Due(posted, register).FirstOrDefault(d => d.PaysFor == paysFor)
      ?? throw new InvalidOperationException("The " + posted.Month.Name + " settlement owes no check for that.");

    var heldOut = HeldOut([due], held).Values.FirstOrDefault();
    if (heldOut is not null) throw new InvalidOperationException(heldOut);

    if (due.Printed)
    {
      // Reprinting writes to the current checkbook, so a check printed in another book cannot be
      // printed again from here.
      if (due.Book != register.Book)
        throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
          $"{due.Row.DealerCode}'s check is printed as {due.Number} in another checkbook: switch to that checkbook to print it again."));
      // A single reprint gets a note even when none is given; a blank note still falls back to the
      // default reason in Again.
      return Again(register, [due], mode, number, note ?? "Printed again", context);
    }

    // An unprinted check takes the given number, else the register's next. On a register with
    // nothing used yet, a number has to be given.
    var at = number ?? register.Next
      ?? throw new InvalidOperationException("Give the check's number: none has been used yet.");
    var check = Make(due.Row, at, context.CheckDate, context);
    return Refused(register, new CheckPlan([Entry(CheckAction.Issued, check, due.PaysFor, context, context.NewId(), null)], [check]));
  }

  /// <summary>Void a printed check: it can never pay anyone and its number is
  /// left as a gap.</summary>
  public static CheckPlan Void(CheckRegister register, long number, string? note, CheckContext context)
  {
    ArgumentNullException.ThrowIfNull(register);
    ArgumentNullException.ThrowIfNull(context);
    // Payee, amount and the rest are copied only from a check that is issued. Any other number is
    // voided with an amount of 0 and no payee.
    var issue = register.StateOf(number) == CheckState.Issued ? register.IssueOf(number) : null;
    var entry = new CheckEntry(context.NewId(), CheckAction.Voided, number, context.By)
    {
      Book = BookOf(register.Book),
      DealerCode = issue?.DealerCode,
      Payee = issue?.Payee,
      Amount = issue?.Amount ?? 0m,
      CheckDate = issue?.CheckDate,
      PaysFor = issue?.PaysFor,
      Month = issue?.Month,
      Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
      Run = context.NewId(),
    };
    return Refused(register, new CheckPlan([entry], []));
  }

  /// <summary>The check written for an advance, with a statement that is marked
  /// as an advance.</summary>
  public static CheckPlan Advance(AccountPosting advance, string payee, CheckRegister register,
    long number, CheckContext context)
  {
    ArgumentNullException.ThrowIfNull(advance);
    ArgumentNullException.ThrowIfNull(context);
    var line = advance.Lines.SingleOrDefault(l => l.Kind == AccountLineKind.Advance)
      ?? throw new InvalidOperationException("That entry is not an advance.");
    // A line month that parses wins; otherwise the advance is charged against the month of the
    // posting's date.
    var month = BillingMonth.TryParse(line.Month, out var against) ? against : BillingMonth.Of(advance.On);
    var statement = new CheckStatement(context.StoreName, month, 1, 0m, 0m, 0m, 0m, 0m, line.Amount, 0m) { Advance = true };
    var check = new PrintedCheck(number, context.CheckDate, advance.DealerCode, payee, line.Amount,
      $"{advance.DealerCode} - advance against {month.Name} sales", statement)
    { Address = context.AddressOf?.Invoke(advance.DealerCode) ?? [] };
    return Refused(register, new CheckPlan([Entry(CheckAction.Issued, check, PostingKeys.Advance(advance.Id), context, context.NewId(), advance.Note)], [check]));
  }

  /// <summary>The check a settlement row pays, numbered and ready to type.</summary>
  public static PrintedCheck Check(DealerSettlement row, long number, DateOnly date, string storeName)
  {
    ArgumentNullException.ThrowIfNull(row);
    var month = BillingMonth.Parse(row.Sales.Month);
    var statement = new CheckStatement(storeName, month, row.Part, row.Sales.GrossSales, row.Sales.Commission,
      row.Sales.NetDue, row.CardFee, row.Deduction, row.Check, row.Owed);
    var memo = row.Part <= 1
      ? row.DealerCode + " - " + month.Name + " sales"
      : string.Create(CultureInfo.InvariantCulture, $"{row.DealerCode} - {month.Name} sales, part {row.Part}");
    return new PrintedCheck(number, date, row.DealerCode, row.DealerName, row.Check, memo, statement);
  }

  static CheckPlan Again(CheckRegister register, IReadOnlyList<CheckDue> printed,
    ReprintNumbers mode, long? firstNew, string? note, CheckContext context)
  {
    var why = string.IsNullOrWhiteSpace(note) ? "Spoiled in the printer" : note.Trim();
    var run = context.NewId();

    if (mode == ReprintNumbers.Same)
    {
      // One entry each: the check is printed again under its own number and
      // with its original date.
      var reprints = new List<CheckEntry>();
      var reprinted = new List<PrintedCheck>();
      foreach (var d in printed)
      {
        // Same mode reprints under the first date, so the reprint matches the check it stands in
        // for; today's date is used only when the issue carries none.
        var then = register.IssueOf(d.Number!.Value)!;
        var check = Make(d.Row, d.Number!.Value, then.CheckDate ?? context.CheckDate, context);
        reprints.Add(Entry(CheckAction.Reprinted, check, d.PaysFor, context, run, why));
        reprinted.Add(check);
      }
      return Refused(register, new CheckPlan(reprints, reprinted));
    }

    // Two entries per check: the printed check's number is voided, so it can
    // never pay, and a new check under the next number covers the amount.
    var next = firstNew ?? register.Next ?? 1;
    var entries = new List<CheckEntry>();
    var issued = new List<PrintedCheck>();
    foreach (var d in printed)
    {
      var number = d.Number!.Value;
      var then = register.IssueOf(number)!;
      // The void copies the first issue's payee, amount and what it pays for, and sets a new id,
      // this book and this run. Order is reset to its default.
      entries.Add(then with
      {
        Id = context.NewId(), Book = BookOf(register.Book), Action = CheckAction.Voided, By = context.By,
        Note = string.Create(CultureInfo.InvariantCulture, $"{why} - printed again as {next}"),
        Run = run, Order = default,
      });
      var check = Make(d.Row, next, context.CheckDate, context);
      issued.Add(check);
      entries.Add(Entry(CheckAction.Issued, check, d.PaysFor, context, run,
        string.Create(CultureInfo.InvariantCulture, $"In place of {number} ({why})")));
      next++;
    }

    // The voids first, then the reissues.
    return Refused(register, new CheckPlan(
      [.. entries.Where(e => e.Action == CheckAction.Voided), .. entries.Where(e => e.Action == CheckAction.Issued)],
      issued));
  }

  static CheckEntry Entry(CheckAction action, PrintedCheck check, string paysFor,
    CheckContext context, Guid run, string? note) =>
    new(context.NewId(), action, check.Number, context.By)
    {
      Book = BookOf(context.Book),
      DealerCode = check.DealerCode,
      Payee = check.Payee,
      Amount = check.Amount,
      CheckDate = check.Date,
      Memo = check.Memo,
      PaysFor = paysFor,
      Month = check.Statement.Month.ToString(),
      Note = note,
      Run = run,
    };

  static PrintedCheck Make(DealerSettlement row, long number, DateOnly date, CheckContext context) =>
    Check(row, number, date, context.StoreName)
    with
    { Address = context.AddressOf?.Invoke(row.DealerCode) ?? [] };

  /// <summary>
  /// An empty book id is written as no book at all.
  /// </summary>
  static Guid? BookOf(Guid book) => book == Guid.Empty ? null : book;

  static string Used(CheckRegister register, long number) =>
    register.StateOf(number) == CheckState.Voided ? "voided"
    : register.IssueOf(number) is { } issue ? "issued " + CheckRegister.Describe(issue)
    : "reprinted";

  static CheckPlan Refused(CheckRegister register, CheckPlan plan)
  {
    var refusal = register.Refuse(plan.Entries);
    // A check that did not write must never reach the printer.
    return refusal is null ? plan : throw new InvalidOperationException(refusal);
  }
}

/// <summary>Amounts on a check, written out the way a check has been written:
/// in words, with the cents a check keeps, and as figures with the decimal.</summary>
public static class CheckWords
{
  /// <summary>The largest amount a check is written for.</summary>
  public const decimal Largest = 999999999.99m;

  /// <summary><c>One thousand two hundred forty-five and 67/100</c>, for the words
  /// line of a check.</summary>
  public static string Amount(decimal amount)
  {
    Check(amount);
    var dollars = (long)decimal.Truncate(amount);
    // Cents come from the fraction left after truncation. 1245.67 gives 1245 dollars and (0.67 ×
    // 100) = 67 cents; CanWrite has already required whole cents.
    var cents = (int)((amount - dollars) * 100);
    var words = Words(dollars);
    return char.ToUpperInvariant(words[0]) + words[1..] + string.Create(System.Globalization.CultureInfo.InvariantCulture, $" and {cents:00}/100");
  }

  /// <summary>The words line padded with asterisks to the end of a field, so that
  /// nothing can be added after it.</summary>
  public static string AmountFilled(decimal amount, int width)
  {
    var words = Amount(amount);
    // When the words already fill the width, or one short of it, they are returned as they are
    // with no padding.
    return words.Length + 1 >= width ? words : words + " " + new string('*', width - words.Length - 1);
  }

  /// <summary>The amount as figures, with the decimal, right-aligned and padded
  /// with asterisks to <paramref name="width"/> characters.</summary>
  public static string Figures(decimal amount, int width = 12)
  {
    Check(amount);
    // Padding happens only below the width. An amount wider than the field comes back at its full
    // length, untrimmed.
    return amount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '*');
  }

  /// <summary>False for the amounts a check cannot honestly say: zero or under,
  /// less than a cent, or more than the field holds.</summary>
  public static bool CanWrite(decimal amount) =>
    amount > 0m && amount == Money.Round(amount) && amount <= Largest;

  static void Check(decimal amount)
  {
    if (!CanWrite(amount))
      throw new ArgumentOutOfRangeException(nameof(amount), amount,
        "A check is written for an amount above zero, in whole cents, up to 999,999,999.99.");
  }

  static readonly string[] Ones =
  [
    "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
    "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
  ];

  static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

  static string Words(long number)
  {
    // Zero never gets this far from Amount, since CanWrite rejects it; it shows up only as a bare
    // dollar part such as 0.50.
    if (number == 0) return Ones[0];
    var groups = new List<string>();
    foreach (var (scale, name) in new (long, string)[] { (1_000_000, "million"), (1_000, "thousand"), (1, "") })
    {
      // Each group is three digits. 1,002,045 gives 1 million, 2 thousand and 45; a zero group is
      // skipped, so no "zero thousand" is written.
      var part = (int)(number / scale % 1000);
      if (part == 0) continue;
      var text = new System.Text.StringBuilder(UnderAThousand(part));
      if (name.Length > 0) text.Append(' ').Append(name);
      groups.Add(text.ToString());
    }
    return string.Join(' ', groups);
  }

  static string UnderAThousand(int number)
  {
    var parts = new List<string>();
    if (number >= 100)
    {
      parts.Add(Ones[number / 100] + " hundred");
      number %= 100;
    }
    if (number >= 20)
      parts.Add(number % 10 == 0 ? Tens[number / 10] : Tens[number / 10] + "-" + Ones[number % 10]);
    else if (number > 0)
      parts.Add(Ones[number]);
    return string.Join(' ', parts);
  }
}
