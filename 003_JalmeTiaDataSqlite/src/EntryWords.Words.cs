/*
 * Turns one stored log entry into an ActivityItem. The switch reads the entry's payload JSON into
 * the payload type for its kind. From it, it builds a one-line sentence, the vendor codes the
 * entry touched and the detail lines shown under it. The register, time and group passed in are
 * carried through unchanged, except for returns.
 */
using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Security;
using JalmeTia.Data.Activity;

namespace JalmeTia.Data.Sqlite;

public static partial class EntryWords
{
	/// <summary>
	/// The sentence for one entry: who, what, the vendors it touched and the lines the log keeps.
	/// Null for a kind with no sentence of its own. A return or a refund of a sale goes under
	/// Returns and voids even though its kind is a completed sale.
	/// </summary>
	private static ActivityItem? Words(int register, DateTimeOffset at, string kind, string payload, ActivityKind group)
	{
		switch (kind)
		{
			case "sale.completed":
			{
				var sale = PayloadJson.Read<SalePayload>(payload).ToSale();
				// A sale counts as a return when it names the sale it returns or when its total is
				// negative, so a total of -12.50 with no ReturnOf still reads "Return".
				var returned = sale.ReturnOf is not null || sale.Totals.Total < 0;
				var what = (returned ? "Return " : "Sale ") + sale.Number + " " + Dollars(sale.Totals.Total)
					+ (sale.Tenders.Count == 0 ? string.Empty : " (" + Tenders(sale.Tenders) + ")")
					+ (sale.ReturnOf is { } of ? ", return of " + of : string.Empty);
				// A return is filed under ReturnsAndVoids whatever group was passed in. Vendor
				// codes are listed once each with case ignored, so "ab" and "AB" make one entry,
				// and the detail lines are formatted with the invariant culture.
				return new ActivityItem(at, By(sale.Cashier), register, returned ? ActivityKind.ReturnsAndVoids : group, what,
					[.. sale.Lines.Select(l => l.DealerCode).Distinct(StringComparer.OrdinalIgnoreCase)],
					[.. sale.Lines.Select(l => string.Create(CultureInfo.InvariantCulture,
						$"{l.DealerCode}: {l.Quantity} x {l.Description} {Dollars(l.Amount)}"))]);
			}
			case "sale.voided":
			{
				var voided = PayloadJson.Read<VoidPayload>(payload);
				// By is given the admin-PIN flag as well as the cashier, and the same name is
				// added to the end of the sentence through ByWords.
				var who = By(voided.Cashier, voided.AdminPinEntered);
				return new ActivityItem(at, who, register, group, "Sale cancelled " + Dollars(voided.Totals.Total) + ByWords(who),
					[.. voided.Lines.Select(l => l.ToLine().DealerCode).Distinct(StringComparer.OrdinalIgnoreCase)],
					["On " + voided.StationName]);
			}
			case "sale.corrected":
			{
				var fix = PayloadJson.Read<SaleCorrection>(payload);
				// A correction names no author, so the who is empty, and its recorded time is
				// printed in one fixed invariant format.
				return new ActivityItem(at, string.Empty, register, group, "Sale " + fix.Invoice + " corrected", [],
					["Recorded " + fix.RecordedAt.ToString("d MMM yyyy h:mm tt", CultureInfo.InvariantCulture)]);
			}
			case "dealer.saved":
			{
				var dealer = PayloadJson.Read<DealerPayload>(payload);
				var who = Author(dealer);
				return new ActivityItem(at, who, register, group, $"Vendor {dealer.Code} ({dealer.Name}) saved", [dealer.Code],
					[SavedBy(who), "Commission: " + Percent(dealer.CommissionPercent), dealer.Active ? "Active" : "Not active"]);
			}
			case "customer.saved":
			{
				var customer = PayloadJson.Read<CustomerPayload>(payload);
				var who = Author(customer);
				return new ActivityItem(at, who, register, group, "Customer " + customer.Name + " saved", [], [SavedBy(who)]);
			}
			case "booth.saved":
			{
				var booth = PayloadJson.Read<BoothPayload>(payload);
				var who = Author(booth);
				return new ActivityItem(at, who, register, group, "Booth " + booth.Code + " saved", [], [SavedBy(who)]);
			}
			case "item-type.saved":
			{
				var type = PayloadJson.Read<ItemTypePayload>(payload);
				var who = Author(type);
				return new ActivityItem(at, who, register, group, $"Item type {type.Code} ({type.Name}) saved", [],
					[SavedBy(who), type.Active ? "In use" : "Not in use"]);
			}
			case "settings-section.saved":
			{
				var section = PayloadJson.Read<SettingsSectionPayload>(payload);
				var who = Author(section);
				return new ActivityItem(at, who, register, group, "Settings changed: " + SectionTitle(section.Section), [], [SavedBy(who)]);
			}
			case "dealer-account.posted":
			{
				var posting = PayloadJson.Read<AccountPostingPayload>(payload);
				var who = Named(By(posting.Operator, posting.AdminPinEntered), posting.AdminPinEntered);
				// The sentence joins each posted line's kind and amount with commas. The note
				// becomes an extra detail line only when it is not null or empty.
				return new ActivityItem(at, who, register, group,
					$"Vendor {posting.DealerCode}: " + string.Join(", ", posting.Lines.Select(l => AccountWords(l.Kind) + " " + Dollars(l.Amount))),
					[posting.DealerCode],
					[.. posting.Lines.Select(l => l.Description + " " + Dollars(l.Amount)), .. string.IsNullOrEmpty(posting.Note) ? Array.Empty<string>() : ["Note: " + posting.Note]]);
			}
			case "check.issued" or "check.reprinted" or "check.voided":
			{
				var check = PayloadJson.Read<CheckEntryPayload>(payload);
				var who = By(check.Operator, check.AdminPinEntered);
				// Cutting "check." off the kind leaves "issued", "reprinted" or "voided" as the
				// verb of the sentence.
				var did = kind["check.".Length..];
				// The payee is shown, falling back to the dealer code when null. With no dealer
				// code the vendor list is empty, and memo and note are kept only when not null.
				return new ActivityItem(at, who, register, group,
					string.Create(CultureInfo.InvariantCulture, $"Check {check.Number} {did}: {check.Payee ?? check.DealerCode} {Dollars(check.Amount)}") + ByWords(who),
					check.DealerCode is { } code ? [code] : [],
					[.. new[] { check.Memo, check.Note }.OfType<string>()]);
			}
			case "user.saved":
			{
				var user = PayloadJson.Read<RegisterUser>(payload);
				// " (turned off)" is added only for an inactive user, and the entry carries no
				// author.
				return new ActivityItem(at, string.Empty, register, group,
					$"User {user.Name} saved" + (user.Active ? string.Empty : " (turned off)"), [], ["Role: " + user.Role]);
			}
			default:
				// Any kind not listed above has no sentence of its own.
				return null;
		}
	}
}
