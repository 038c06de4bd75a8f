/*
 * Builds the plain-text stored value report from a list of balance moves and a list of admin
 * adjustments. The header gives the outstanding totals per kind from StoredValueLedger. A table
 * follows, with one line per account that still holds a non-zero amount. Warning sections come
 * next, for accounts that went below zero, were activated more than once, or were loaded while
 * apart. The admin changes come last. Columns are fixed-width strings made by Left and Right, and
 * the index of the table's header line is passed to the ReportDocument.
 */
using System.Globalization;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.StoredValue;

/// <summary>
/// The company's gift cards and store credit, in the report area with the others — what the
/// two come to, a line per card or customer, and every admin change where the amount came
/// from.
/// </summary>
public static class StoredValueReport
{
	public static ReportDocument Render(
		IReadOnlyList<StoredValueMove> moves,
		IReadOnlyList<StoredValueAdjustment> adjustments,
		string storeName,
		DateTimeOffset printedAt,
		string stationName)
	{
		ArgumentNullException.ThrowIfNull(moves);
		ArgumentNullException.ThrowIfNull(adjustments);

		var lines = new List<string>
		{
			storeName,
			"Gift cards and store credit",
			$"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {stationName}",
			string.Empty,
			Figure("Gift cards outstanding", StoredValueLedger.Outstanding(moves, StoredValueKind.GiftCard)) + "   (owed to the card holders)",
			Figure("Store credit outstanding", StoredValueLedger.Outstanding(moves, StoredValueKind.StoreCredit)) + "   (owed to customers)",
			string.Empty,
		};

		// Moves are grouped by AccountId with ordinal comparison, and the account details come
		// from each group's first move. Holds is the sum of the amounts: for example, +50 then −20
		// gives 30. Last used is the latest At. Accounts that sum to zero are left out, and the
		// rest are sorted by kind, then by label.
		var accounts = moves.GroupBy(m => m.Account.AccountId, StringComparer.Ordinal)
			.Select(g => (Account: g.First().Account, Owed: g.Sum(m => m.Amount), LastUsed: g.Max(m => m.At)))
			.Where(a => a.Owed != 0m)
			.OrderBy(a => a.Account.Kind)
			.ThenBy(a => a.Account.Label, StringComparer.Ordinal)
			.ToList();
		// Stays null when no account holds anything, so the document then has no table header.
		int? tableHeaderLine = null;
		if (accounts.Count > 0)
		{
			// Read before the header is added, so it is that line's index in lines.
			tableHeaderLine = lines.Count;
			lines.Add(Left("Card or customer", 50) + Left("Last used", 14) + Right("Holds", 12));
			lines.Add(new string('-', 50 + 14 + 12));
			foreach (var a in accounts)
				lines.Add(
					Left(a.Account.Label, 50) +
					Left(a.LastUsed.LocalDateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 14) +
					Right(Money.Format(a.Owed), 12) +
					(a.Owed < 0m ? "  OVERDRAWN" : string.Empty));
			lines.Add(new string('-', 50 + 14 + 12));
			lines.Add(string.Empty);
		}

		// A card spent below zero — two terminals spent the same balance while apart — is
		// said where the report is read, so it can be looked into.
		var overdrawn = StoredValueLedger.Overdrawn(moves);
		if (overdrawn.Count > 0)
		{
			lines.Add($"{overdrawn.Count} spent below zero - the two registers spent the same balance while apart. Look into it.");
			lines.Add(string.Empty);
		}

		var activated = StoredValueLedger.ActivatedAgain(moves);
		if (activated.Count > 0)
		{
			lines.Add($"{activated.Count} activated more than once - one card sold again after it was on record (the two registers - apart, or at the same moment). Look into it.");
			foreach (var (account, times) in activated)
				lines.Add(FormattableString.Invariant($"  {account.Label}: activated {times} times"));
			lines.Add(string.Empty);
		}

		var reloaded = StoredValueLedger.ReloadedApart(moves);
		if (reloaded.Count > 0)
		{
			lines.Add($"{reloaded.Count} loaded on both registers while apart - each load made without the other's; the card holds both. Look into it.");
			foreach (var (account, readings) in reloaded)
				lines.Add(FormattableString.Invariant($"  {account.Label}: {readings} loads on one reading"));
			lines.Add(string.Empty);
		}

		if (adjustments.Count > 0)
		{
			lines.Add("Issued and changed by an admin");
			// OrderBy is a stable sort, so adjustments with the same time keep their input order.
			foreach (var a in adjustments.OrderBy(a => a.By.At))
				lines.Add(
					$"  {Left(a.By.At.LocalDateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 13)}" +
					$"{Left(a.Account.Label, 34)}{Right(Money.Format(a.Amount), 11)}  {a.By.Operator.Name}: {a.Note}");
		}

		return new ReportDocument("Gift cards and store credit", lines) { TableHeaderLine = tableHeaderLine };
	}

	private static string Figure(string label, decimal amount)
		=> Left(label, 30) + Right(Money.Format(amount), 12);

	/// <summary>
	/// Text longer than width − 1 is cut to width − 2 characters plus "~". At width 14, a
	/// 20-character label becomes 12 characters, "~" and one space. A column therefore always ends
	/// in at least one space.
	/// </summary>
	private static string Left(string text, int width)
		=> (text.Length > width - 1 ? text[..(width - 2)] + "~" : text).PadRight(width);

	/// <summary>
	/// Does not cut text, so an amount wider than the column pushes what follows it to the right.
	/// </summary>
	private static string Right(string text, int width) => text.PadLeft(width);
}
