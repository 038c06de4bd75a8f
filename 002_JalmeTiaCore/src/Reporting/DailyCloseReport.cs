using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>Prints the daily close as a report: the day's sales, discounts, returns and tax, the money
/// taken by tender, layaway and vendor payments, each cash drawer's count, the takings by cashier, and
/// optionally the list of sales. The signature lines at the foot are for the clerk who counted and the
/// one who checked.</summary>
public static class DailyCloseReport
{
  /// <summary>The note printed where a drawer's opening float was not typed in.</summary>
  public const string FloatNotTyped = "not typed, none assumed (Ctrl-O on the sale screen)";

  /// <summary>The default hint printed where a drawer has not been counted yet.</summary>
  public const string CountHint = "F10 Take Z report asks for it";

  // Page width and column widths of the printout.
  private const int Width = 92;
  private const int Label = 24;
  private const int Amount = 12;
  private const string Blank = "__________";

  /// <summary>Creates the close as a printout for the screen and the printer.</summary>
  /// <param name="close">The close to print.</param>
  /// <param name="storeName">The store name at the head of the printout.</param>
  /// <param name="printedAt">When the printout is made.</param>
  /// <param name="printedOn">Where the printout is made.</param>
  /// <param name="withSales">Whether to list the sales.</param>
  /// <param name="z">The Z report taken, or null for an X report.</param>
  /// <param name="edited">Invoices marked as edited in the list of sales.</param>
  /// <param name="drawers">The cash drawers to print; null to work them out from the close.</param>
  /// <param name="dayZs">The day's Z reports, for the cashier lines.</param>
  public static ReportDocument Render(
      DailyClose close,
      string storeName,
      DateTimeOffset printedAt,
      string printedOn,
      bool withSales = false,
      ZReportTaken? z = null,
      IReadOnlySet<InvoiceNumber>? edited = null,
      IReadOnlyList<CashDrawer>? drawers = null,
      IReadOnlyList<ZReportTaken>? dayZs = null)
  {
    // Only the close is checked here. AppendBody checks the lines and the close again because it
    // can also be called on its own.
    ArgumentNullException.ThrowIfNull(close);
    string day = close.Day.ToString("dddd dd MMM yyyy", CultureInfo.InvariantCulture);
    // A close with no station name covers every register.
    string coverage = close.StationName is { } named ? named : "every register";
    var lines = new List<string>
    {
      storeName,
      z is null ? "Daily close (X report), " + coverage.ToUpperInvariant()
                : $"Daily close (Z report), {coverage.ToUpperInvariant()} - taken by {z.Name}, {z.TakenAt.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture)}",
      day,
      $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {printedOn}"
    };
    // The invoice range is printed only when the close has one.
    if (close.InvoiceRange is (var first, var last))
    {
      lines.Add($"Invoices {first} to {last}");
    }
    int? tableHeaderLine = AppendBody(lines, close, withSales, edited, drawers, dayZs);

    // The signature lines always come last, after the body and after any sales table.
    lines.Add("Counted by ____________________        Checked by ____________________");
    return new ReportDocument(
        "Daily close - " + coverage + " - " + close.Day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
        lines) { TableHeaderLine = tableHeaderLine };
  }

  /// <summary>Appends the body of the close report to the given lines.</summary>
  /// <param name="lines">The lines the body is added to.</param>
  /// <param name="close">The close to print.</param>
  /// <param name="withSales">Whether to list the sales.</param>
  /// <param name="edited">Invoices marked as edited in the list of sales.</param>
  /// <param name="drawers">The cash drawers to print; null to work them out from the close.</param>
  /// <param name="dayZs">The day's Z reports, for the cashier lines.</param>
  /// <param name="moneyOnly">Whether to stop after the money figures.</param>
  /// <param name="returnInvoices">The number of return invoices among the sales, if shown apart.</param>
  /// <returns>The index of the sales table's header line, or null when no table was added.</returns>
  public static int? AppendBody(
      List<string> lines,
      DailyClose close,
      bool withSales = false,
      IReadOnlySet<InvoiceNumber>? edited = null,
      IReadOnlyList<CashDrawer>? drawers = null,
      IReadOnlyList<ZReportTaken>? dayZs = null,
      bool moneyOnly = false,
      int? returnInvoices = null)
  {
    ArgumentNullException.ThrowIfNull(lines);
    ArgumentNullException.ThrowIfNull(close);
    int? tableHeaderLine = null;
    lines.Add(string.Empty);
    if (returnInvoices is { } returned)
    {
      // When return invoices are shown apart, they are taken out of the sale count so the two
      // lines add up to the close's SaleCount. For example, 40 sales including 3 return invoices
      // print as 37 and 3.
      lines.Add(Figure("Sales", Count(close.SaleCount - returned)));
      lines.Add(Figure("Return invoices", Count(returned)));
    }
    else
    {
      lines.Add(Figure("Sales", Count(close.SaleCount)));
    }
    lines.Add(Figure("Items sold", Count(close.ItemsSold)));
    // Cancelled transactions are counted, but their total is never added to any money figure
    // below. The amount is shown only when there was at least one.
    lines.Add(Figure("Cancelled transactions", Count(close.VoidCount))
                   + (close.VoidCount == 0 ? string.Empty : "   (" + Money.Format(close.VoidTotal) + ", never completed - not in the money below)"));
    lines.Add(string.Empty);
    lines.Add(Figure("Gross sales", Money.Format(close.Gross)) + "   (ticket prices, before discounts)");
    if (close.DealerSaleDiscounts != 0M)
    {
      lines.Add(Figure("Vendor sales", Minus(close.DealerSaleDiscounts)) + "   (borne by the vendors)");
    }

    lines.Add(Figure("Line discounts", Minus(close.LineDiscounts)));
    if (close.DollarLineDiscounts != 0M)
    {
      lines.Add(Figure("  in dollars", Minus(close.DollarLineDiscounts)) + "   (of the line discounts: each on the admin PIN)");
    }

    lines.Add(Figure("Store discounts", Minus(close.StoreDiscounts))
                   + (close.StoreDiscountsGivenBack == 0M ? "   (charged to the store)"
                        : "   (charged to the store, less " + Money.Format(close.StoreDiscountsGivenBack) + " back on returns)"));
    // The dollar store discount line also prints when only give-backs happened that day, so the
    // give-back amount is never hidden.
    if (close.DollarStoreDiscounts != 0M || close.DollarStoreDiscountsGivenBack != 0M)
    {
      lines.Add(Figure("  in dollars", Minus(close.DollarStoreDiscounts))
                     + (close.DollarStoreDiscountsGivenBack == 0M ? "   (of the store discounts: each on the admin PIN)"
                          : "   (on the admin PIN, less " + Money.Format(close.DollarStoreDiscountsGivenBack) + " back on returns)"));
    }

    if (close.CashDiscounts != 0M || close.CashDiscountsGivenBack != 0M)
    {
      lines.Add(Figure(close.CashDiscountName, Minus(close.CashDiscounts))
                     + "   (" + CashDiscountWho(close)
                     + (close.CashDiscountsGivenBack == 0M ? ")" : ", less " + Money.Format(close.CashDiscountsGivenBack) + " back on returns)"));
    }

    lines.Add(Figure(
          close.ReturnCount == 1 ? "Returns (1 line)" : "Returns (" + Count(close.ReturnCount) + " lines)",
          Minus(close.Returns)));
    if (close.NoReceiptReturnCount > 0)
    {
      lines.Add(Figure("  no receipt (" + Count(close.NoReceiptReturnCount) + ")", Minus(close.NoReceiptGoods))
                     + "   (of the returns: approved with the admin PIN - listed below)");
    }

    if (close.SaleVoidCount > 0)
    {
      lines.Add(Figure("  voided sales (" + Count(close.SaleVoidCount) + ")", Minus(close.SaleVoidGoods))
                     + "   (of the returns: whole sales undone, on the admin PIN - listed below)");
    }

    lines.Add(Figure(string.Empty, new string('-', 10)));
    lines.Add(Figure("Net sales", Money.Format(close.NetSales)));
    lines.Add(Figure("Sales tax", Money.Format(close.Tax)));
    // The tax by authority, with its rate and the sales it was charged on.
    foreach (var authority in close.TaxSummary.Authorities)
    {
      lines.Add(Figure(
            $"  {authority.AuthorityName} {authority.Percent.ToString("0.####", CultureInfo.InvariantCulture)}%",
            Money.Format(authority.Tax)) + "   on " + Money.Format(authority.TaxableSales));
    }

    // The untaxed amount is printed on any day with sales, even when it is zero, so every sale is
    // accounted for across the authorities.
    if (close.SaleCount > 0)
    {
      lines.Add(Figure("  not taxed", Money.Format(close.TaxSummary.NonTaxableSales))
                     + "   (sales with no tax on them)");
    }

    if (close.GiftCardsSold != 0M)
    {
      lines.Add(Figure("Gift cards sold", Money.Format(close.GiftCardsSold))
                     + "   (not sales, not taxed: owed to the card holders)");
    }

    if (close.CardsBack.Count > 0)
    {
      lines.Add(Figure("Card money back (" + Count(close.CardsBack.Count) + ")", Minus(close.CardsBackRefunds))
                     + "   (no goods: a void that could not go on - listed below)");
    }

    lines.Add(Figure(string.Empty, new string('-', 10)));
    lines.Add(Figure("Taken", Money.Format(close.Taken)));
    lines.Add(string.Empty);
    lines.Add(Figure("Cash", Money.Format(close.Cash)) + "   (net of change)");
    lines.Add(Figure("Checks", Money.Format(close.Check)));
    lines.Add(Figure("Cards", Money.Format(close.Card)));
    if (close.SeparateMachineCard != 0M)
    {
      lines.Add(Figure("  Separate card machine", Money.Format(close.SeparateMachineCard))
                     + "   (of the cards: check it matches the card machine's own batch report)");
    }

    if (close.CardFees != 0M)
    {
      lines.Add(Figure(close.CardFeeName, Money.Format(close.CardFees)) + "   (on top of the cards: the shop's, not a vendor's)");
    }
    if (close.GiftCardsRedeemed != 0M)
    {
      lines.Add(Figure("Gift cards spent", Money.Format(close.GiftCardsRedeemed)) + "   (not money in the drawer)");
    }
    if (close.StoreCreditRedeemed != 0M)
    {
      lines.Add(Figure("Store credit spent", Money.Format(close.StoreCreditRedeemed)) + "   (not money in the drawer)");
    }
    if (close.LayawaysApplied != 0M)
    {
      lines.Add(Figure("Layaways completed", Money.Format(close.LayawaysApplied)) + "   (paid earlier, in their payments)");
    }
    lines.Add(Figure(string.Empty, new string('-', 10)));
    lines.Add(Figure("Tendered", Money.Format(close.Tendered)));
    // Gift cards sold are named in the formula only when there were some, matching the line
    // printed above.
    string explanation = close.GiftCardsSold != 0M
        ? "gross - discounts - returns + tax + gift cards sold"
        : "gross - discounts - returns + tax";
    // A close over a span of days whose From and To differ says "period". A single-day close says
    // "day".
    lines.Add(close.Difference == 0M
        ? "Tendered = " + explanation + ": the " + (close.Period is { From: var from, To: var to } && from != to ? "period" : "day") + " reconciles."
        : $"DIFFERENCE {Money.Format(close.Difference)}: tendered does not match {explanation}. Look into it.");
    lines.Add(string.Empty);
    if (close.LayawayPaymentCount > 0)
    {
      lines.Add("Layaway deposits and payments (" + Count(close.LayawayPaymentCount) + ") - not sales until the layaway is completed");
      lines.Add(Figure("  Cash", Money.Format(close.LayawayCash)));
      lines.Add(Figure("  Checks", Money.Format(close.LayawayCheck)));
      lines.Add(Figure("  Cards", Money.Format(close.LayawayCard)));
      if (close.LayawaySeparateMachineCard != 0M)
      {
        lines.Add(Figure("    separate machine", Money.Format(close.LayawaySeparateMachineCard)) + "   (of the cards)");
      }
      lines.Add(string.Empty);
    }
    if (close.StoreCreditIssued != 0M)
    {
      lines.Add(Figure("Store credit issued", Money.Format(close.StoreCreditIssued))
                     + "   (by an admin; not money, not a sale)");
      lines.Add(string.Empty);
    }
    if (close.DealerPaymentCount > 0)
    {
      lines.Add("Vendor payments on account (" + Count(close.DealerPaymentCount) + ") - not sales: no goods, no tax");
      lines.Add(Figure("  Cash", Money.Format(close.DealerPaymentCash)));
      lines.Add(Figure("  Checks", Money.Format(close.DealerPaymentCheck)));
      lines.Add(Figure("  Cards", Money.Format(close.DealerPaymentCard)));
      if (close.DealerPaymentSeparateMachineCard != 0M)
      {
        lines.Add(Figure("    separate machine", Money.Format(close.DealerPaymentSeparateMachineCard)) + "   (of the cards)");
      }
      lines.Add(Figure(string.Empty, new string('-', 10)));
      lines.Add(Figure("Money in, all together", Money.Format(close.TakenIn))
                     + "   (cash, checks, cards: sales, vendors, layaways)");
      lines.Add(string.Empty);
    }
    // This total prints only when layaway or vendor card money went through the separate machine.
    // Otherwise it would repeat the sales figure above.
    if (close.LayawaySeparateMachineCard != 0M || close.DealerPaymentSeparateMachineCard != 0M)
    {
      lines.Add(Figure("Separate machine, all", Money.Format(close.SeparateMachineAllTogether))
                     + "   (sales, layaways and vendors: check it matches the card machine's own batch report)");
      lines.Add(string.Empty);
    }
    // A money-only body stops before the drawers and the lists, and never reports a table header
    // line.
    if (moneyOnly)
    {
      return null;
    }

    // Without drawers given, a close for one station has that station's drawer; otherwise every drawer of the day.
    drawers ??= close.StationName is { } station
        ? new[] { CashDrawer.For(station, close.Day, close.CashMoves, System.Array.Empty<DrawerCount>()) }
        : CashDrawer.Every(close.Day, close.CashMoves, System.Array.Empty<DrawerCount>());
    foreach (var drawer in drawers)
    {
      lines.AddRange(DrawerLines(drawer));
      lines.Add(string.Empty);
    }
    // The drawers together, when there is more than one.
    if (drawers.Count > 1)
    {
      lines.AddRange(DrawerTotalLines(new DrawerTotals(drawers)));
      lines.Add(string.Empty);
    }
    // The cashier block is skipped when no row has a cashier id, so a day without cashiers
    // recorded prints no table.
    if (close.ByCashier.Any(c => c.CashierId is not null))
    {
      lines.AddRange(CashierLines(close.ByCashier, dayZs));
      lines.Add(string.Empty);
    }

    if (close.DollarDiscounts.Count > 0)
    {
      lines.Add($"Discounts in dollars ({Count(close.DollarDiscounts.Count)}), {Money.Format(close.DollarDiscounts.Sum(d => d.Amount))} off:");
      foreach (var discount in close.DollarDiscounts)
      {
        lines.Add(Fit(
              $"  {Left(discount.Invoice.ToString(), 11)}"
            + $"{Left(discount.At.LocalDateTime.ToString("h:mm tt", CultureInfo.InvariantCulture), 10)}"
            + $"{Right(Money.Format(discount.Amount), 10)}  {discount.What}"
            + (discount.IsGivenBack ? string.Empty : " - " + (discount.Approval?.Summary ?? "approval not recorded"))));
      }
      lines.Add(string.Empty);
    }
    if (close.NoReceiptReturnCount > 0)
    {
      lines.Add($"Returns with no receipt ({Count(close.NoReceiptReturnCount)}), {Money.Format(close.NoReceiptRefunds)} given back:");
      foreach (var noReceipt in close.NoReceiptReturns)
      {
        lines.Add(Fit(
              $"  {Left(noReceipt.Invoice.ToString(), 11)}"
            + $"{Left(noReceipt.At.LocalDateTime.ToString("h:mm tt", CultureInfo.InvariantCulture), 10)}"
            + $"{Right(Money.Format(noReceipt.Refund), 10)}  "
            + $"{(noReceipt.Approval.RefundAs == Returns.NoReceiptRefund.StoreCredit ? "store credit" : "cash back")}  "
            + $"approved by {noReceipt.Approval.ApprovedBy.Name}"
            + (noReceipt.Approval.AdminPinEntered ? " (admin PIN)" : string.Empty)));
        lines.Add(Fit("    " + noReceipt.Items + " - why: " + noReceipt.Approval.Reason));
      }
      lines.Add(string.Empty);
    }
    if (close.SaleVoidCount > 0)
    {
      lines.Add($"Voided sales ({Count(close.SaleVoidCount)}), {Money.Format(close.SaleVoidRefunds)} given back:");
      foreach (var voided in close.SaleVoids)
      {
        lines.Add(Fit(
              $"  {Left(voided.Invoice.ToString(), 11)}"
            + $"{Left(voided.At.LocalDateTime.ToString("h:mm tt", CultureInfo.InvariantCulture), 10)}"
            + $"{Right(Money.Format(voided.Refund), 10)}  void of {voided.Sale}, {voided.Approval.ForTheLog}"));
        lines.Add(Fit("    " + voided.PaidBack + " - why: " + voided.Approval.Reason));
      }
      lines.Add(string.Empty);
    }
    if (close.CardsBack.Count > 0)
    {
      lines.Add($"Card money back with no goods ({Count(close.CardsBack.Count)}), {Money.Format(close.CardsBackRefunds)} - voids that could not go on:");
      foreach (var back in close.CardsBack)
      {
        lines.Add(Fit(
              $"  {Left(back.Invoice.ToString(), 11)}"
            + $"{Left(back.At.LocalDateTime.ToString("h:mm tt", CultureInfo.InvariantCulture), 10)}"
            + $"{Right(Money.Format(back.Refund), 10)}  of {back.Sale}, {back.Approval.ForTheLog}"));
        lines.Add(Fit("    " + back.PaidBack + " - why: " + back.Approval.Reason));
      }
      lines.Add(string.Empty);
    }
    if (close.Checks.Count > 0)
    {
      lines.Add("Checks taken, for the deposit (" + Count(close.Checks.Count) + "):");
      foreach (var check in close.Checks)
      {
        lines.Add("  " + Left(check.For, 14)
                + Left("check " + (check.CheckNumber ?? "(no number)"), 20)
                + Right(Money.Format(check.Amount), Amount));
      }
      lines.Add(string.Empty);
    }
    // The header index is the position of the header line in the list, recorded before the header
    // is added. Lines added by Render before the body count toward it, which lets the caller find
    // the table in the whole document.
    if (withSales && close.Sales.Count > 0)
    {
      tableHeaderLine = lines.Count;
      lines.Add($"{Left("Invoice", Amount)}{Left("Time", 10)}{Right("Items", 6)}  {Left("Paid by", 20)}{Right("Total", Amount)}");
      lines.Add(new string('-', 60));
      foreach (var sale in close.Sales)
      {
        // Edited invoices are marked with a trailing "E". The mark is part of the invoice column
        // and is cut like the rest of it.
        string invoice = sale.Invoice + (edited is not null && edited.Contains(sale.Invoice) ? "E" : string.Empty);
        lines.Add(
              $"{Left(invoice, Amount)}"
            + $"{Left(sale.At.LocalDateTime.ToString("h:mm tt", CultureInfo.InvariantCulture), 10)}"
            + $"{Right(Count(sale.Items), 6)}  "
            + $"{Left(sale.PaidBy, 20)}"
            + $"{Right(Money.Format(sale.Total), Amount)}"
            + (sale.NoReceipt ? "  no receipt" : string.Empty)
            + (sale.VoidOf is { } voidOf ? $"  void of {voidOf}" : string.Empty));
      }
      lines.Add(new string('-', 60));
      lines.Add(string.Empty);
    }

    return tableHeaderLine;
  }

  /// <summary>Gets the rows of one cash drawer's close: the opening float, the cash taken in and paid
  /// out, what is expected, what was counted, and the amount over or short.</summary>
  /// <param name="drawer">The cash drawer.</param>
  /// <param name="countHint">The hint shown where the drawer has not been counted yet.</param>
  public static IReadOnlyList<DrawerRow> DrawerRows(CashDrawer drawer, string countHint = CountHint)
  {
    ArgumentNullException.ThrowIfNull(drawer);
    // A count made under another station's name says so.
    string As(DrawerCount count) => count.Of(drawer.StationName)
        ? count.Describe()
        : count.Describe() + ", as " + count.StationName;
    var rows = new List<DrawerRow>();
    // A missing float is flagged in the short tone and shows "MISSING". The drawer still prints,
    // with the expected and over/short amounts left unworked.
    rows.Add(drawer.Float is { } floatCount
        ? new DrawerRow("Opening float", Money.Format(floatCount.Amount), As(floatCount), DrawerTone.Plain)
        : new DrawerRow("Opening float", "MISSING", FloatNotTyped, DrawerTone.Short));
    rows.Add(new DrawerRow("Cash taken in", Money.Format(drawer.CashIn),
        drawer.EarlierNames.Count == 0 ? "sales, vendors and layaways, net of change"
            : "sales, vendors and layaways, net of change - including cash taken as "
              + string.Join(" and as ", drawer.EarlierNames) + " earlier that day",
        DrawerTone.Plain));
    rows.Add(new DrawerRow("Cash paid out", Minus(drawer.PaidOut), "refunds", DrawerTone.Plain));
    rows.Add(drawer.Expected is { } expected
        ? new DrawerRow("Expected in drawer", Money.Format(expected), "float + taken in - paid out", DrawerTone.Plain)
        : new DrawerRow("Expected in drawer", "-", "not worked out without the opening float", DrawerTone.Plain));
    if (drawer.Count is { } count)
    {
      rows.Add(new DrawerRow("Counted", Money.Format(count.Amount), As(count), DrawerTone.Plain));
      // Cash after the count is listed only when there were moves after it. Only then can the
      // expected amount at the count differ from the expected amount.
      if (drawer.MovesAfterCount > 0)
      {
        // Cash taken after the count is not in it.
        rows.Add(new DrawerRow("Cash after the count", Money.Format(drawer.CashAfterCount),
            Count(drawer.MovesAfterCount) + " after " + count.At.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture) + ": not in the count",
            DrawerTone.Plain));
        if (drawer.ExpectedAtCount is { } atTheCount)
        {
          rows.Add(new DrawerRow("Expected at the count", Money.Format(atTheCount),
              "expected - cash after the count", DrawerTone.Plain));
        }
      }
    }
    else
    {
      rows.Add(new DrawerRow("Counted", null, "not counted yet - " + countHint, DrawerTone.Plain));
    }
    // A drawer with a float but no over/short figure, which happens before a count, gets a blank
    // line for writing in. Without a float, it shows "-" and the reason instead.
    rows.Add(drawer.OverShort is { } overShort
        ? new DrawerRow("Over / short", Signed(overShort), CashDrawer.Verdict(overShort), Tone(overShort))
        : drawer.Float is not null
            ? new DrawerRow("Over / short", null, string.Empty, DrawerTone.Plain)
            : new DrawerRow("Over / short", "-", "not worked out without the opening float", DrawerTone.Plain));
    return rows;
  }

  /// <summary>Gets, for the printouts, a single cash drawer's lines.</summary>
  public static IReadOnlyList<string> DrawerLines(CashDrawer drawer)
  {
    ArgumentNullException.ThrowIfNull(drawer);
    return new[] { DrawerHeading(drawer) }
        .Concat(DrawerRows(drawer).Select(Line))
        .ToList();
  }

  /// <summary>Gets the heading of a cash drawer: its station, and the registers whose drawer it carries
  /// on, if any.</summary>
  public static string DrawerHeading(CashDrawer drawer)
  {
    ArgumentNullException.ThrowIfNull(drawer);
    return drawer.CarriesOn.Count == 0
        ? "Cash drawer, " + drawer.StationName
        : $"Cash drawer, {drawer.StationName} "
          + $"(carries on {string.Join(" and ", drawer.CarriesOn.Select(RegisterRecord.DefaultName))}'s)";
  }

  /// <summary>Gets the rows of every cash drawer together, for a day with more than one drawer.</summary>
  public static IReadOnlyList<DrawerRow> DrawerTotalRows(DrawerTotals totals)
  {
    ArgumentNullException.ThrowIfNull(totals);
    string Names(IEnumerable<CashDrawer> drawers) => string.Join(", ", drawers.Select(q => q.StationName));
    var rows = new List<DrawerRow>();
    // Total floats exist only when every drawer's float was typed in. Otherwise the drawers
    // without one are named.
    rows.Add(totals.Float is { } floats
        ? new DrawerRow("Opening floats", Money.Format(floats), string.Empty, DrawerTone.Plain)
        : new DrawerRow("Opening floats", "MISSING", "not typed: " + Names(totals.MissingFloat), DrawerTone.Short));
    rows.Add(new DrawerRow("Cash taken in", Money.Format(totals.CashIn), string.Empty, DrawerTone.Plain));
    rows.Add(new DrawerRow("Cash paid out", Minus(totals.PaidOut), string.Empty, DrawerTone.Plain));
    rows.Add(totals.Expected is { } expected
        ? new DrawerRow("Expected in drawers", Money.Format(expected), string.Empty, DrawerTone.Plain)
        : new DrawerRow("Expected in drawers", "-", string.Empty, DrawerTone.Plain));
    rows.Add(totals.Counted is { } counted
        ? new DrawerRow("Counted", Money.Format(counted), string.Empty, DrawerTone.Plain)
        : new DrawerRow("Counted", "-", "not counted yet: " + Names(totals.NotCounted), DrawerTone.Plain));
    // Cash after the counts is shown only once every drawer is counted, because the totals have no
    // counted figure before then.
    if (totals.Counted is not null && totals.MovesAfterCount > 0)
    {
      // Cash taken after the counts is not in them.
      rows.Add(new DrawerRow("Cash after the count", Money.Format(totals.CashAfterCount),
          $"{Count(totals.MovesAfterCount)} after the counts: not in them", DrawerTone.Plain));
      if (totals.ExpectedAtCount is { } atTheCount)
      {
        rows.Add(new DrawerRow("Expected at the counts", Money.Format(atTheCount),
            "expected - cash after the count", DrawerTone.Plain));
      }
    }
    rows.Add(totals.OverShort is { } overShort
        ? new DrawerRow("Over / short", Signed(overShort), CashDrawer.Verdict(overShort), Tone(overShort))
        : new DrawerRow("Over / short", "-", "not worked out until every drawer's is", DrawerTone.Plain));
    return rows;
  }

  /// <summary>Gets, for the printouts, the heading and the rows of every drawer together.</summary>
  public static IReadOnlyList<string> DrawerTotalLines(DrawerTotals totals)
  {
    ArgumentNullException.ThrowIfNull(totals);
    return new[] { "Every drawer together (" + Count(totals.Drawers.Count) + ")" }
        .Concat(DrawerTotalRows(totals).Select(Line))
        .ToList();
  }

  /// <summary>
  /// A row with no value prints a blank line to be filled in by hand.
  /// </summary>
  private static string Line(DrawerRow row) =>
      Figure("  " + row.Label, row.Value ?? Blank)
      + (row.Note.Length == 0 ? string.Empty : "   " + row.Note);

  /// <summary>Gets the tone of an amount over or short.</summary>
  /// <param name="overShort">The amount over (positive) or short (negative).</param>
  /// <returns>Over, short, or plain when it is even.</returns>
  private static DrawerTone Tone(decimal overShort) => overShort switch
  {
    > 0 => DrawerTone.Over,
    < 0 => DrawerTone.Short,
    _ => DrawerTone.Plain,
  };

  /// <summary>Gets the takings by cashier: one line each with the sales, the total and the money by
  /// tender, and, when the day's Z reports are given, whether one was taken.</summary>
  public static IReadOnlyList<string> CashierLines(
      IReadOnlyList<CashierTakings> rows,
      IReadOnlyList<ZReportTaken>? dayZs)
  {
    ArgumentNullException.ThrowIfNull(rows);
    var lines = new List<string> { "By cashier" };
    lines.Add("  " + Left("Cashier", 18) + Right("Sales", 6) + Right("Total", Amount)
             + Right("Cash", 11) + Right("Checks", 11) + Right("Cards", 11)
             + (dayZs is null ? string.Empty : "  Z report"));
    foreach (var row in rows)
    {
      // Returns are appended to the count only when there are any, as in "3+1R". The note at the
      // foot of the table is added under the same condition.
      string sales = row.Returns == 0 ? Count(row.Sales) : Count(row.Sales) + "+" + Count(row.Returns) + "R";
      string z = dayZs is null ? string.Empty : "  " + ZStatus(row.CashierId, dayZs);
      // Trimming the end drops the padding when there is no Z column, so the line ends at the
      // cards amount.
      lines.Add("  " + Left(row.Name, 18) + Right(sales, 6) + Right(Money.Format(row.Total), Amount)
               + Right(Money.Format(row.Cash), 11) + (Right(Money.Format(row.Check), 11) + Right(Money.Format(row.Card), 11) + z).TrimEnd());
    }
    if (rows.Any(r => r.Returns > 0))
    {
      lines.Add("  (3+1R: three sales and one return.)");
    }

    return lines;
  }

  // The first Z report taken that day by the cashier, or by anyone when no cashier is recorded.
  private static string ZStatus(string? cashierId, IReadOnlyList<ZReportTaken> dayZs)
  {
    // A Z report with no cashier recorded counts for every cashier, and a cashier row with no id
    // takes any Z report. The earliest one wins, so a second Z report taken later by the same
    // cashier is not shown.
    var taken = dayZs.Where(z => cashierId is null || z.CashierId is null
                             || string.Equals(z.CashierId, cashierId, StringComparison.Ordinal))
                     .OrderBy(z => z.TakenAt)
                     .FirstOrDefault();
    return taken is null ? "not taken" : taken.Name + ", " + taken.TakenAt.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture);
  }

  /// <summary>Formats an amount with a plus sign when it is positive.</summary>
  private static string Signed(decimal amount) =>
      amount <= 0 ? Money.Format(amount) : "+" + Money.Format(amount);

  /// <summary>
  /// Trailing spaces are trimmed, so a row with an empty value ends at its label and a dashed rule
  /// sits under the amount column only.
  /// </summary>
  private static string Figure(string label, string value) =>
      (Left(label, Label) + Right(value, Amount)).TrimEnd();

  /// <summary>Formats an amount taken off, as a negative; zero stays zero.</summary>
  private static string Minus(decimal amount) =>
      amount == 0M ? Money.Format(0M) : Money.Format(-amount);

  private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);


  /// <summary>Gets who bears the cash discounts: the shop, the vendors, or how much each.</summary>
  /// <param name="close">The close.</param>
  /// <returns>The note on who bears the cash discounts.</returns>
  public static string CashDiscountWho(DailyClose close)
  {
    ArgumentNullException.ThrowIfNull(close);
    decimal vendors = close.VendorCashDiscounts;
    // The shop's share is whatever of the cash discounts the vendors did not bear. With 20.00 of
    // cash discounts and 5.00 borne by vendors, the note reads "15.00 the shop's, 5.00 borne by
    // the vendors".
    decimal shop = close.CashDiscounts - vendors;
    return vendors == 0M ? "the shop's, not the vendors'"
        : shop == 0M ? "borne by the vendors"
        : Money.Format(shop) + " the shop's, " + Money.Format(vendors) + " borne by the vendors";
  }

  /// <summary>
  /// Cuts an over-long line to the page width with "..." as its last three characters, so a cut
  /// line is exactly 92 wide. For example, a 100-character line keeps its first 89 characters and
  /// gains "...".
  /// </summary>
  private static string Fit(string text) => text.Length <= Width ? text : text[..(Width - 3)] + "...";

  /// <summary>
  /// Keeps at least one space after the text so neighbouring columns never run together. A
  /// 14-character name in a 12-wide column is cut to 11 characters and padded to 12.
  /// </summary>
  private static string Left(string text, int width) =>
      (text.Length > width - 1 ? text[..(width - 1)] : text).PadRight(width);

  /// <summary>
  /// Right-aligned values are cut to the full width with no gap kept. The column to their left
  /// keeps the space between them.
  /// </summary>
  private static string Right(string text, int width) =>
      (text.Length > width ? text[..width] : text).PadLeft(width);
}
