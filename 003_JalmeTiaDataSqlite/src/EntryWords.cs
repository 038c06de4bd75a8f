using System.Globalization;
using System.Text.Json;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data.Activity;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// An entry, put into English for the Activity Log.
///
/// The map from the wire's dotted kind to its panel, and the decode of
/// each kind's payload to a sentence. Amounts are said as dollars; what
/// the entry merely says (a code, a description) is said as it was
/// entered.
/// </summary>
public static partial class EntryWords
{
	/// <summary>
	/// Ordinal keys: a kind that differs in case finds no panel here and lands in System.
	/// </summary>
	private static readonly Dictionary<string, ActivityKind> Kinds = new(StringComparer.Ordinal)
	{
		["sale.completed"] = ActivityKind.Sales,
		["sale.corrected"] = ActivityKind.ReturnsAndVoids,
		["sale.voided"] = ActivityKind.ReturnsAndVoids,
		["card-attempt.recorded"] = ActivityKind.ReturnsAndVoids,
		["customer.saved"] = ActivityKind.Sales,
		["stored-value.adjusted"] = ActivityKind.Sales,
		["layaway.opened"] = ActivityKind.Sales,
		["layaway.paid"] = ActivityKind.Sales,
		["layaway.cancelled"] = ActivityKind.Sales,
		["z-report.taken"] = ActivityKind.Sales,
		["drawer.counted"] = ActivityKind.Sales,
		["end-of-day.taken"] = ActivityKind.Sales,
		["end-of-day.reopened"] = ActivityKind.Sales,
		["dealer.saved"] = ActivityKind.VendorsAndBooths,
		["booth.saved"] = ActivityKind.VendorsAndBooths,
		["dealer-sale.saved"] = ActivityKind.VendorsAndBooths,
		["dealer-account.posted"] = ActivityKind.VendorsAndBooths,
		["check.issued"] = ActivityKind.VendorsAndBooths,
		["check.reprinted"] = ActivityKind.VendorsAndBooths,
		["check.voided"] = ActivityKind.VendorsAndBooths,
		["commission.changed"] = ActivityKind.VendorsAndBooths,
		["vendor-portal.saved"] = ActivityKind.VendorsAndBooths,
		["vendor-change.decided"] = ActivityKind.VendorsAndBooths,
		["vendor-w9.decided"] = ActivityKind.VendorsAndBooths,
		["form1099.issued"] = ActivityKind.VendorsAndBooths,
		["user.saved"] = ActivityKind.UsersAndSecurity,
		["user.dispute-settled"] = ActivityKind.UsersAndSecurity,
		["time-clock-person.saved"] = ActivityKind.UsersAndSecurity,
		["time-clock.punched"] = ActivityKind.UsersAndSecurity,
		["company-key.rolled"] = ActivityKind.UsersAndSecurity,
		["company-key.taken"] = ActivityKind.UsersAndSecurity,
		["user-display.saved"] = ActivityKind.SettingsAndSync,
		["item-type.saved"] = ActivityKind.SettingsAndSync,
		["settings-section.saved"] = ActivityKind.SettingsAndSync,
		["register.saved"] = ActivityKind.SettingsAndSync,
		["job.claimed"] = ActivityKind.SettingsAndSync,
		["shop.restored"] = ActivityKind.SettingsAndSync,
		["shop.restore-followed"] = ActivityKind.SettingsAndSync,
		["conflict.decided"] = ActivityKind.SettingsAndSync,
		["email.queued"] = ActivityKind.SettingsAndSync,
		["email.attempted"] = ActivityKind.SettingsAndSync,
	};

	/// <summary>
	/// Every kind behind a panel's word, for the SQL side of a filter.
	/// Voids brings completed sales along as well.
	/// </summary>
	public static IReadOnlyList<string> KindsOf(ActivityKind kind)
	{
		var words = new List<string>();
		words.AddRange(Kinds.Where(k => k.Value == kind).Select(k => k.Key));
		// Voids also pulls completed sales into the SQL, so the page's rows still include sales;
		// Matches then decides which of them show under Voids.
		words.AddRange(kind == ActivityKind.ReturnsAndVoids ? new[] { "sale.completed" } : []);
		return [.. words];
	}

	/// <summary>
	/// The people's word for a settings section's slug; a slug this
	/// program does not know comes out as the slug.
	/// </summary>
	public static string SectionTitle(string section) => section switch
	{
		"receipt" => "Store (the store's name, address and receipt footer)",
		"receipt-look" => "Store (the receipt's logo, font and text above the items)",
		"tax" => "Tax",
		"dealer-accounts" => "Vendor accounts",
		"features" => "Features",
		"card-fees" => "Features (card fees)",
		"cash-discount" => "Features (cash discount)",
		"sale-voids" => "Features (voiding sales)",
		"security" => "Security",
		"backup" => "Backup",
		"email" => "Email",
		"item-types" => "Item types (the default type)",
		"vendor-portal" => "Vendor portal",
		"time-clock" => "Time clock",
		"day-close" => "Features (End of Day lock)",
		_ => section,
	};

	/// <summary>
	/// An amount as dollars, the sign before the dollar sign.
	/// </summary>
	public static string Dollars(decimal amount)
		=> (amount < 0 ? "-$" : "$") + Money.Format(Math.Abs(amount));

	public static ActivityItem Describe(int register, DateTimeOffset at, string kind, string payload)
	{
		ArgumentNullException.ThrowIfNull(kind);
		ArgumentNullException.ThrowIfNull(payload);
		// A kind missing from the map still gets a panel, System, so it stays listable and
		// filterable.
		var group = Kinds.GetValueOrDefault(kind, ActivityKind.SettingsAndSync);
		try
		{
			// A null from Words means no sentence for this kind, which differs from a failed
			// decode: it shows the plain kind words and "recorded", with no note.
			return Words(register, at, kind, payload, group)
				?? new ActivityItem(at, string.Empty, register, group,
					KindWords(kind) + " recorded", [], ["Kind: " + kind], false);
		}
		catch (Exception e) when (e is JsonException or InvalidDataException or NotSupportedException
			or ArgumentException or FormatException or InvalidOperationException or KeyNotFoundException or NullReferenceException)
		{
			// A newer client's kind, or a shape this one cannot read:
			// the row is kept and synced; the log says so, in place of a refusal.
			return new ActivityItem(at, string.Empty, register, group,
				KindWords(kind) + " (this program cannot put it into words)", [],
				["Kind: " + kind, "This entry was written by a newer program, or in a shape this one does not read; it is kept and synced all the same."], false);
		}
	}

	/// <summary>dotted-kind to words: what the log shows when no panel has more to say.</summary>
	private static string KindWords(string kind)
	{
		var spaced = kind.Replace('.', ' ').Replace('-', ' ');
		// An empty kind is returned as it is, since there is no first letter to capitalise.
		return spaced.Length > 0 ? char.ToUpperInvariant(spaced[0]) + spaced[1..] : kind;
	}

	/// <summary>
	/// The words for a signer: the operator's name, with the admin PIN
	/// where it was entered; a station that signed for itself reads as
	/// nobody signed in.
	/// </summary>
	private static string By(Operator? op, bool adminPin = false)
	{
		if (op is null)
			return adminPin ? "admin PIN" : string.Empty;
		if (op.Kind != OperatorKind.Station)
			return adminPin ? op.Name + ", admin PIN" : op.Name;
		// A station operator with the admin PIN is shown only as "admin PIN", since a station name
		// is never a person.
		return adminPin ? "admin PIN" : NobodySignedIn(op.Name);
	}

	/// <summary>
	/// "name (nobody signed in)" for a station that signed for itself.
	/// </summary>
	public static string NobodySignedIn(string station)
		=> station + " (nobody signed in)";

	/// <summary>
	/// The signer as the payload itself records it, with its admin-PIN flag.
	/// </summary>
	private static string Author(IAuthoredPayload record)
		=> By(record.By, record.AdminPinEntered);

	/// <summary>"Saved by" over the answer a writer carries: the name,
	/// or where there is none the honest sentence of an entry the writer
	/// predates: not a system message, and not a re-attribution.</summary>
	private static string SavedBy(string who)
		=> who.Length == 0
			? "Saved by: not recorded (saved before 2026-10-04, or by the program itself)"
			: "Saved by: " + who;

	/// <summary>
	/// Appends the admin PIN only where By has not already written it, so it never appears twice.
	/// </summary>
	private static string Named(string by, bool adminPin)
		=> adminPin && !by.Contains("admin PIN", StringComparison.Ordinal) ? by + ", admin PIN" : by;

	/// <summary>" by name", or nothing where no one is named.</summary>
	private static string ByWords(string who) => who.Length == 0 ? "" : " by " + who;

	private static string Tenders(IEnumerable<Tender> tenders)
		=> string.Join(" + ", tenders.Select(t => t.Kind switch
		{
			TenderKind.Cash => "cash",
			TenderKind.Check => "check",
			TenderKind.Card => t.Card is { } card ? card.Masked : (t.SeparateMachine ? "card (separate machine)" : "card"),
			TenderKind.GiftCard => "gift card",
			TenderKind.StoreCredit => "store credit",
			_ => t.Kind.ToString().ToLowerInvariant(),
		}).Distinct());

	private static string AccountWords(AccountLineKind kind) => kind switch
	{
		AccountLineKind.RentCharge => "rent",
		AccountLineKind.LateFee => "late fee",
		AccountLineKind.CardFeeCharge => "card fee",
		AccountLineKind.Charge => "charge",
		AccountLineKind.Credit => "credit",
		AccountLineKind.DepositHeld => "deposit held",
		AccountLineKind.DepositReturned => "deposit returned",
		AccountLineKind.DepositApplied => "deposit applied",
		AccountLineKind.Payment => "payment",
		_ => kind.ToString().ToLowerInvariant(),
	};

	/// <summary>
	/// A percentage as the log prints it, or "the company's" where the
	/// entry carries none.
	/// </summary>
	internal static string Percent(decimal? p) => p is { } v ? v.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "the company's";
}
