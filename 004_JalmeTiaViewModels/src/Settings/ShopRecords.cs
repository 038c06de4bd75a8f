/*
 * Builds the shop's back-office CSV files from what the registers recorded and can save them into
 * one new folder. Build reads each record source from RegisterServices and makes each file through
 * a private Sheet, which gathers rows already shaped by the small formatting helpers. Every cell
 * is quoted, and all text from the shop goes through Text, which redacts sensitive numbers and
 * defuses spreadsheet formulas. Callers build the files first, then pass them to Write with a
 * folder name, usually from FolderName.
 */
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Data;
using System.Globalization;
using System.Text;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The back-office reports the shop's books support, written as plain CSV.
/// No new bookkeeping is derived; every file below reports what the
/// registers already recorded (sales, voids, corrections, tenancies,
/// postings, lists).
/// </summary>
public static partial class ShopRecords
{
   // One column per tender kind, in a fixed order so every row of the
   // sales file lines up. Change is not a tender: it is the
   // overpayment handed back, reported as its own column.
   private static readonly TenderKind[] TenderColumns =
   [
      TenderKind.Cash, TenderKind.Check, TenderKind.Card,
      TenderKind.GiftCard, TenderKind.StoreCredit, TenderKind.Layaway,
   ];

   /// <summary>
   /// The folder one save opens in. An accountant copies the whole folder,
   /// so it names the shop AND the day: "shop-records-2026-07-06".
   /// The name is made safe by the shared export-folder helper.
   /// </summary>
   public static string FolderName(string shopName, DateOnly day) =>
      JalmeTia.Data.ExportFolder.SafeName(
         $"{(string.IsNullOrWhiteSpace(shopName) ? "shop" : shopName.Trim())}"
         + $"-records-{day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");

   // --- CSV formatting: quoted, RFC 4180 escaping, numbers culture-fixed ---
   // Text that BEGINS as a spreadsheet formula would run the moment the
   // accountant's spreadsheet opens it. Such cells get a leading apostrophe,
   // which the spreadsheet reads as "this is text", so the cell displays
   // exactly what was entered. Money, numbers and dates the app generates
   // are written through Quoted directly and keep their sign.
   /// <summary>
   /// The one guard every shop-supplied text column passes before an export:
   /// card numbers, gift card codes and tax identities are redacted, and a
   /// leading spreadsheet-formula character is neutralised so an opened
   /// workbook cannot run it.
   /// </summary>
   public static string Text(string text)
   {
      // Redaction runs before the formula guard and before quoting, so no
      // escaping can break a redaction and no path skips it.
      text = JalmeTia.Core.Security.TaxIdFilter.Redact(
         JalmeTia.Core.StoredValue.GiftCardCode.Redact(
            JalmeTia.Core.Payments.CardNumberFilter.Redact(text ?? string.Empty)));
      // Only the first character is checked. For example, =SUM(A1) becomes '=SUM(A1) before
      // quoting, and shop text such as "-5 off" also gets the apostrophe. Money and numbers never
      // pass through here, so a negative amount keeps its minus sign.
      if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
         text = "'" + text;
      return Quoted(text);
   }

   /// <summary>
   /// Uses the invariant culture with exactly two decimals and no thousands separator, so 1234.5 is
   /// written as "1234.50" and -3 as "-3.00", whatever the machine's regional settings are.
   /// </summary>
   public static string Money(decimal amount) =>
      Quoted(amount.ToString("0.00", CultureInfo.InvariantCulture));

   /// <summary>
   /// A missing amount gives an empty quoted cell rather than 0.00, so "no value" stays different
   /// from zero in the export.
   /// </summary>
   private static string Money(decimal? amount) =>
      amount is null ? Quoted(string.Empty) : Money(amount.Value);

   /// <summary>
   /// No fixed decimal count: a decimal keeps its own scale, so 3 prints as "3" and 2.50m as
   /// "2.50".
   /// </summary>
   private static string Number(decimal number) =>
      Quoted(number.ToString(CultureInfo.InvariantCulture));

   /// <summary>
   /// A null date gives an empty quoted cell, which is how an open-ended date such as a move-out
   /// still to come shows up.
   /// </summary>
   private static string Day(DateOnly? day) =>
      Quoted(day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);

   /// <summary>
   /// Uses a 24-hour clock and drops the offset, so a time reads like "2024-03-01 14:05:09".
   /// </summary>
   private static string At(DateTimeOffset? at) =>
      Quoted(at?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
         ?? string.Empty);

   private static string YesNo(bool yes) => Quoted(yes ? "Yes" : "No");

   /// <summary>
   /// Every cell is wrapped in quotes and each inner quote is doubled, so He said "hi" becomes "He
   /// said ""hi""". Commas and line breaks inside a value therefore stay in one cell.
   /// </summary>
   private static string Quoted(string value) => "\"" + value.Replace("\"", "\"\"",
      StringComparison.Ordinal) + "\"";

   /// <summary>
   /// Builds one CSV file in memory. The header row is written when the sheet is created, and File
   /// may be called at any point to take what has been added so far.
   /// </summary>
   private sealed class Sheet(string name, params string[] header)
   {
      /// <summary>
      /// Header names pass through Text, but data cells do not. Add expects cells already made by
      /// Text, Money, Number, Day, At, YesNo or Quoted.
      /// </summary>
      private readonly StringBuilder _text = new StringBuilder()
         .Append(string.Join(",", header.Select(Text))).Append("\r\n");
      /// <summary>
      /// Counts data rows only. The header is not included, so a sheet with nothing added reports
      /// zero rows.
      /// </summary>
      private int _rows;

      public void Add(params string[] cells)
      {
         // Cells are joined as given, with rows ending in CRLF. A raw string passed here would
         // skip both quoting and redaction.
         _text.Append(string.Join(",", cells)).Append("\r\n");
         _rows++;
      }

      public ShopRecordsFile File() => new(name, _rows, _text.ToString());
   }

   /// <summary>Every file the shop's books support, in memory and unwritten.</summary>
   public static IReadOnlyList<ShopRecordsFile> Build(RegisterServices s)
   {
      ArgumentNullException.ThrowIfNull(s);

      // Completed sales are sorted by time. Sales writes its rows in this order and builds its
      // returned and voided lookups from this same list.
      var sales = s.Sales.Completed.OrderBy(x => x.CompletedAt).ToList();

      var files = new List<ShopRecordsFile>();
      files.AddRange(Sales(sales));
      files.Add(Voids(s.Sales.Voided));
      files.Add(Corrections(s.Corrections.All()));
      files.Add(Vendors(s.Dealers.Search(string.Empty)));
      // The booth file's "rented today" column uses the business date taken from the register
      // clock at the moment of building.
      files.AddRange(Booths(s.Booths.Current(), BusinessDate.Of(s.Clock.Now)));
      files.Add(Ledger(s.DealerBook.Postings()));
      files.Add(Checks(s.Checks.All()));
      files.Add(Customers(s.Customers.Search(string.Empty)));
      files.Add(ItemTypes(s.ItemTypes.All()));
      files.Add(StoredValue(s.StoredValueBook.Moves()));
      files.Add(Layaways(s.LayawayBook.All()));
      files.Add(Users(s.Pins.Users));
      // Copies into a new array so the caller gets a list it cannot add to.
      return [.. files];
   }

   /// <summary>
   /// Write every file into one fresh folder under <paramref name="parent"/>,
   /// UTF-8 with the byte-order mark so Excel opens every character correctly.
   /// </summary>
   public static ShopRecordsWritten Write(
      IReadOnlyList<ShopRecordsFile> files, string parent, string folderName)
   {
      ArgumentNullException.ThrowIfNull(files);
      ArgumentException.ThrowIfNullOrWhiteSpace(parent);

      // Creates the parent folder if it is missing, so the first save works on a new machine.
      Directory.CreateDirectory(parent);
      var folder = Path.Combine(parent, folderName);
      // Tries the plain name first, then "name (2)", "name (3)" and so on, until neither a folder
      // nor a file has that name. An earlier save on the same day is therefore never written over.
      for (int n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
         folder = Path.Combine(parent, $"{folderName} ({n})");
      Directory.CreateDirectory(folder);

      // The true flag adds the UTF-8 byte-order mark to each file.
      var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
      foreach (var file in files)
         File.WriteAllText(Path.Combine(folder, file.Name), file.Content, utf8);
      return new ShopRecordsWritten(folder, files);
   }

   private static ShopRecordsFile[] Sales(IReadOnlyList<CompletedSale> sales)
   {
      // Invoice numbers that at least one completed return points back to. The status column uses
      // this to flag sales that were partly or fully returned.
      var returned = sales.Where(x => x.ReturnOf is not null)
         .Select(x => x.ReturnOf!.Value).ToHashSet();
      // Invoice numbers that void records point to through ReturnOf, so the original sale can be
      // marked "Voided".
      var voided = sales.Where(x => x.IsVoid)
         .Select(x => x.ReturnOf!.Value).ToHashSet();

      var header = new Sheet("sales.csv",
         "Invoice", "Date and time", "Register", "Cashier", "Kind", "Return of",
         "Customer number", "Customer", "Items", "Subtotal", "Store discount",
         "Cash discount", "Taxable", "Tax", "Gift cards sold", "Total",
         "Cash", "Check", "Card", "Gift card", "Store credit", "Layaway payments",
         "Change given", "Status");
      var lines = new Sheet("sale-lines.csv",
         "Invoice", "Line", "Vendor", "Inventory number", "Description", "Type",
         "Tax code", "Taxable", "Quantity", "Unit price", "Discount %", "Discount",
         "Amount", "Cash discount share", "Vendor's amount", "Tax", "Dealer field");

      foreach (var sale in sales)
      {
         // Checks run in order and the first match wins. A sale with no receipt that is also a
         // return reads "Return without receipt", and a void reads "Void" whatever else is set on
         // it.
         string kind = sale.IsVoid ? "Void"
            : sale.LayawayOf is not null ? "Layaway pick-up"
            : sale.NoReceipt is not null ? "Return without receipt"
            : sale.IsReturn ? "Return" : "Sale";
         // A void row reads "Voided the sale", and the sale it cancelled reads "Voided". Voided is
         // tested before returned, so a sale that was both returned and voided shows "Voided".
         string status = sale.IsVoid ? "Voided the sale"
            : sale.IsReturn ? "Refunded"
            : voided.Contains(sale.Number) ? "Voided"
            : returned.Contains(sale.Number) ? "Completed, part or all returned"
            : "Completed";

         // The spread adds one money cell for each entry of TenderColumns, in that order, summing
         // every tender of that kind. Two card payments of 10 and 15 give 25.00 under Card, and a
         // kind not used gives 0.00.
         header.Add([
            Text(sale.Number.ToString()), At(sale.CompletedAt),
            Text(sale.StationName), Text(sale.Cashier?.Name), Text(kind),
            Text(sale.ReturnOf?.ToString()), Text(sale.Customer?.Id),
            Text(sale.Customer?.Name), Number(sale.Totals.ItemCount),
            Money(sale.Totals.Subtotal), Money(sale.Totals.StoreDiscount),
            Money(sale.Totals.CashDiscount), Money(sale.Totals.TaxableAmount),
            Money(sale.Totals.Tax), Money(sale.Totals.GiftCards),
            Money(sale.Totals.Total),
            .. TenderColumns.Select(k => Money(
               sale.Tenders.Where(t => t.Kind == k).Sum(t => t.Amount))),
            Money(sale.ChangeDue),
            Text(status)]);

         int i = 0;
         foreach (var line in sale.Lines)
            lines.Add(
               Text(sale.Number.ToString()), Number(++i),
               Text(line.DealerCode), Text(line.InventoryNumber),
               Text(line.Description), Text(line.TypeCode),
               Text(line.TaxCategoryId), YesNo(line.Taxable),
               Number(line.Quantity), Money(line.UnitPrice),
               Number(line.DiscountPercent), Money(line.DiscountAmount),
               Money(line.Amount), Money(line.CashDiscount),
               Money(sale.VendorAmount(line)), Money(sale.Totals.TaxDetail.Line(line.Id)?.Tax),
               Text(line.DealerField));
      }
      // Sale headers and sale lines come out as two files with the same invoice order, joined on
      // the Invoice column.
      return [header.File(), lines.File()];
   }

   private static ShopRecordsFile Voids(IReadOnlyList<VoidedSale> voids)
   {
      var sheet = new Sheet("voids.csv",
         "Voided at", "Register", "Cashier", "Admin PIN", "Lines", "Items",
         "Subtotal", "Tax", "Total");
      // Voids come out in the order they happened. The Admin PIN column only says whether a PIN
      // was entered, never the PIN itself.
      foreach (var v in voids.OrderBy(v => v.VoidedAt))
         sheet.Add(At(v.VoidedAt), Text(v.StationName), Text(v.Cashier?.Name),
            YesNo(v.AdminPinEntered), Number(v.Lines.Count),
            Number(v.Totals.ItemCount), Money(v.Totals.Subtotal),
            Money(v.Totals.Tax), Money(v.Totals.Total));
      return sheet.File();
   }

   private static ShopRecordsFile Corrections(IReadOnlyList<SaleCorrection> corrections)
   {
      var sheet = new Sheet("corrections.csv",
         "Invoice", "Kind", "From vendor", "To vendor", "From", "To",
         "Counts on", "Recorded at", "Register", "By", "Reason");
      // Only ReassignDealer reads "Vendor changed"; every other kind reads "Detail changed".
      foreach (var c in corrections.OrderBy(c => c.RecordedAt))
         sheet.Add(Text(c.Invoice.ToString()),
            Text(c.Kind == CorrectionKind.ReassignDealer ? "Vendor changed" : "Detail changed"),
            Text(c.FromDealer), Text(c.ToDealer), Text(c.FromText), Text(c.ToText),
            Day(c.LandsOn), At(c.RecordedAt), Text(c.StationName),
            Text(c.Operator.Name), Text(c.Reason));
      return sheet.File();
   }

   private static ShopRecordsFile Vendors(IReadOnlyList<Dealer> dealers)
   {
      var sheet = new Sheet("vendors.csv",
         "Code", "Name", "Business name", "Address line 1", "Address line 2",
         "City", "State", "ZIP", "Phone", "Other phone", "Email", "Website",
         "Business address",
         "Booth", "Commission % (blank: the shop's)", "Status", "W-9 received",
         "Notes");
      // Ordering ignores case, so vendor codes "ab" and "AB" sort next to each other.
      foreach (var d in dealers.OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase))
      {
         var b = d.Business;
         // Joins only the non-blank business address parts with ", ". For example, "1 Main St",
         // "", "Town", "ST", "12345" gives "1 Main St, Town, ST, 12345". With no business details
         // the cell is empty, because Text turns null into an empty string.
         string address = b is null ? null
            : string.Join(", ", new[] { b.AddressLine1, b.AddressLine2,
               b.City, b.State, b.Zip }.Where(x => !string.IsNullOrWhiteSpace(x)));
         // A null commission is written as an empty quoted cell, which the header explains as the
         // shop's own rate.
         sheet.Add(Text(d.Code), Text(d.Name), Text(b?.Name),
            Text(d.AddressLine1), Text(d.AddressLine2), Text(d.City), Text(d.State),
            Text(d.Zip), Text(d.Phone), Text(b?.OtherPhone), Text(d.Email),
            Text(b?.Website), Text(address), Text(d.Booth),
            d.CommissionPercent is null ? Quoted(string.Empty)
               : Number(d.CommissionPercent.Value),
            Text(d.Active ? "Active" : "Inactive"),
            Day(d.Tax?.W9Received), Text(d.Notes));
      }
      return sheet.File();
   }

   private static ShopRecordsFile[] Booths(BoothList list, DateOnly today)
   {
      var booths = new Sheet("booths.csv",
         "Booth", "Description", "Monthly rent", "Status", "Rented today by");
      // The tenant column asks the booth list who holds each booth on the given day, and is blank
      // when nobody does.
      foreach (var b in list.Booths.OrderBy(b => b.Code, StringComparer.OrdinalIgnoreCase))
         booths.Add(Text(b.Code), Text(b.Description), Money(b.MonthlyRent),
            Text(b.Active ? "In use" : "Closed"),
            Text(list.TenantOn(b.Id, today)?.DealerCode));

      // Every move, past and present: the record the accountant needs is
      // WHO WAS IN booth B ON date D, which only the tenancies remember.
      var moves = new Sheet("booth-tenancies.csv",
         "Booth", "Vendor", "Moved in", "Moved out");
      // Grouped by booth code, then by move-in date, so each booth's history reads in order. A
      // tenancy still running has a blank move-out.
      foreach (var t in list.Tenancies
         .OrderBy(t => list.CodeOf(t.BoothId), StringComparer.OrdinalIgnoreCase)
         .ThenBy(t => t.MoveIn))
         moves.Add(Text(list.CodeOf(t.BoothId)), Text(t.DealerCode),
            Day(t.MoveIn), Day(t.MoveOut));

      return [booths.File(), moves.File()];
   }

   private static ShopRecordsFile Ledger(IReadOnlyList<AccountPosting> postings)
   {
      // Posting-level fields (vendor, date, note, who, when) repeat on every line row of that
      // posting, and a posting with no lines adds no row.
      var sheet = new Sheet("vendor-accounts.csv",
         "Vendor", "Posted on", "Kind", "Description", "Booth", "Month", "Amount",
         "Owed change", "Deposit change", "Note", "Recorded at", "Register", "By");
      // One row per line of a posting, each vendor's postings together in the order booked.
      foreach (var p in postings.OrderBy(p => p.DealerCode, StringComparer.OrdinalIgnoreCase)
         .ThenBy(p => p.On).ThenBy(p => p.By.At))
         foreach (var l in p.Lines)
            sheet.Add(Text(p.DealerCode), Day(p.On), Text(l.Kind.ToString()),
               Text(l.Description), Text(l.BoothCode), Text(l.Month), Money(l.Amount),
               Money(l.BalanceEffect), Money(l.DepositEffect), Text(p.Note), At(p.By.At),
               Text(p.By.StationName), Text(p.By.Operator.Name));
      return sheet.File();
   }

   private static ShopRecordsFile Checks(IReadOnlyList<CheckEntry> checks)
   {
      var sheet = new Sheet("checks.csv",
         "Check number", "Action", "Check date", "Vendor", "Payee", "Amount",
         "Memo", "Pays for", "Month", "Note", "Recorded at", "Register", "By");
      // Sorting by check number, then by time, keeps all the actions for one check together in the
      // order they were recorded.
      foreach (var c in checks.OrderBy(c => c.Number).ThenBy(c => c.By.At))
         sheet.Add(Text(c.NumberText), Text(c.Action.ToString()), Day(c.CheckDate),
            Text(c.DealerCode), Text(c.Payee), Money(c.Amount), Text(c.Memo),
            Text(c.PaysFor), Text(c.Month), Text(c.Note), At(c.By.At),
            Text(c.By.StationName), Text(c.By.Operator.Name));
      return sheet.File();
   }

   private static ShopRecordsFile Customers(IReadOnlyList<Customer> customers)
   {
      var sheet = new Sheet("customers.csv", "Customer number", "Name", "Phone");
      // Customers are sorted by customer number, ignoring case.
      foreach (var c in customers.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase))
         sheet.Add(Text(c.Id), Text(c.Name), Text(c.Phone));
      return sheet.File();
   }

   private static ShopRecordsFile ItemTypes(IReadOnlyList<ItemType> types)
   {
      var sheet = new Sheet("item-types.csv", "Code", "Name", "Tax category", "Status");
      foreach (var t in types.OrderBy(t => t.Code, StringComparer.OrdinalIgnoreCase))
         sheet.Add(Text(t.Code), Text(t.Name), Text(t.TaxCategory),
            Text(t.Active ? "In use" : "Not in use"));
      return sheet.File();
   }

   private static ShopRecordsFile StoredValue(IReadOnlyList<StoredValueMove> moves)
   {
      var sheet = new Sheet("gift-cards-and-store-credit.csv",
         "Kind", "Card or customer", "Customer number", "Balance", "Last used");
      // Groups moves by account id, with case mattering. The balance is the sum of the signed
      // amounts, for example +50, -20 and -5 give 25.00. Last used is the latest move time.
      // Account details come from the group's last move in list order. Rows are sorted by kind,
      // then by label ignoring case.
      foreach (var a in moves.GroupBy(m => m.Account.AccountId, StringComparer.Ordinal)
         .Select(g => (Account: g.Last().Account, Balance: g.Sum(m => m.Amount),
            Used: g.Max(m => m.At)))
         .OrderBy(a => a.Account.Kind).ThenBy(a => a.Account.Label,
            StringComparer.OrdinalIgnoreCase))
         sheet.Add(Text(a.Account.Kind == StoredValueKind.GiftCard
               ? "Gift card" : "Store credit"),
            Text(a.Account.Label), Text(a.Account.CustomerNumber),
            Money(a.Balance), At(a.Used));
      return sheet.File();
   }

   private static ShopRecordsFile Layaways(IReadOnlyList<Layaway> layaways)
   {
      var sheet = new Sheet("layaways.csv",
         "Layaway", "Opened at", "Register", "Cashier", "Customer number",
         "Customer", "Items", "Total", "Paid", "Due", "Pick up by", "Status",
         "Completed as");
      // Layaways are ordered by when they were opened. "Completed as" lists the pick-up invoice
      // numbers separated by spaces, and is blank while none exist.
      foreach (var l in layaways.OrderBy(l => l.Opened.At))
      {
         var o = l.Opened;
         sheet.Add(Text(o.Code), At(o.At), Text(o.StationName), Text(o.Cashier?.Name),
            Text(o.Customer.Id), Text(o.Customer.Name), Number(o.Totals.ItemCount),
            Money(l.Total), Money(l.Paid), Money(l.Due), Day(o.PickupBy),
            Text(l.Status.ToString()),
            Text(string.Join(" ", l.Completions.Select(c => c.Number.ToString()))));
      }
      return sheet.File();
   }

   private static ShopRecordsFile Users(IReadOnlyList<UserInfo> users)
   {
      var sheet = new Sheet("users.csv", "Name", "Role", "Status");
      // Any role other than Admin is written as "Cashier".
      foreach (var u in users.OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase))
         sheet.Add(Text(u.Name), Text(u.Role == UserRole.Admin ? "Admin" : "Cashier"),
            Text(u.Active ? "Active" : "Turned off"));
      return sheet.File();
   }

   private static string TenderName(TenderKind kind) => kind switch
   {
      TenderKind.GiftCard => "Gift card",
      TenderKind.StoreCredit => "Store credit",
      TenderKind.Layaway => "Layaway payments",
      _ => kind.ToString(),
   };
}
