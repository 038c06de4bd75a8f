/*
 * Builds a demo store's past activity relative to a given day, register and UTC offset: sales with
 * gift cards and store credit, goodwill credit, layaways, held carts and dealer account postings.
 * Sales and layaway invoices go through the same Invoice, InvoiceLine, Settlement and Layaway
 * types a live sale would use, so totals and tax come from the supplied TaxSetup rather than from
 * fixed numbers. Sales calls Layaways itself to complete one paid-off layaway, so the two must
 * keep agreeing on that layaway's sample id and on the day of its last payment. PostDealerAccounts
 * writes into a book passed in, while the other methods return their records.
 */
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The demo's sample history: past sales and gift cards sold, goodwill store credit,
/// layaways with their payments and a cancellation, carts on hold, and the dealer
/// accounts' rent, payments, settlement and printed checks.
/// </summary>
public static class SampleRecords
{
    /// <summary>
    /// Gift card codes used twice: once when Sales sells each card and again when a later sale
    /// tenders it, so a card's sale and spending must use the same constant.
    /// </summary>
    public const string GiftCardUnspent = "SAMP-LEGC-ARD2-2226";
    public const string GiftCardPartSpent = "SAMP-LEGC-ARD3-333W";
    public const string GiftCardSpent = "SAMP-LEGC-ARD4-444N";
    /// <summary>
    /// Customer ids looked up with Single in SampleData.Customers, which throws if no customer or
    /// more than one customer has the id.
    /// </summary>
    public const string StoreCreditCustomer = "C1003";
    public const string StoreCreditPartSpentCustomer = "C1002";

    /// <summary>
    /// Returns the sample sales ordered by completion time, each given a demo invoice number,
    /// including the completed layaway built from Layaways' records.
    /// </summary>
    public static IReadOnlyList<CompletedSale> Sales(
        DateOnly today, int register, TaxSetup tax, TimeSpan offset)
    {
        ArgumentNullException.ThrowIfNull(tax);
        var station = $"Register {register}";
        // Every sample timestamp falls on the hour, in the caller's offset rather than the
        // machine's.
        DateTimeOffset at(DateOnly day, int hour) => new(day.ToDateTime(new TimeOnly(hour, 0)), offset);

        // Builds one invoice from the given lines and optional gift card, lets the pay function
        // choose tenders for the computed total, and returns it as a completed sale.
        CompletedSale Sell(
            DateTimeOffset on,
            Customer? customer,
            (string ItemCode, string DepartmentCode, string Description, int Quantity, decimal Price)[] lines,
            Func<decimal, IReadOnlyList<Tender>> pay,
            (string Code, decimal Amount)? giftCard = null)
        {
            var invoice = new Invoice(tax);
            invoice.SetCustomer(customer);
            foreach (var line in lines)
            {
                // The department code, not the item code, picks the tax category; First throws if
                // no item type has that code.
                invoice.AddLine(
                    InvoiceLine.Create(
                        line.ItemCode, line.DepartmentCode, line.Description, line.Quantity, line.Price,
                        0, true,
                        SampleData.ItemTypes.First(t => t.Code == line.DepartmentCode).TaxCategory),
                    on);
            }

            if (giftCard is { } card)
            {
                invoice.AddGiftCard(new GiftCardSale(GiftCardCode.Ref(card.Code), card.Amount), on);
            }

            // Read after the gift card is added, so the card's face value is part of the total the
            // tenders must cover, e.g. a 26.00 dish plus a 100.00 card gives 126.00 plus any tax
            // the setup charges.
            var total = invoice.Totals.Total;
            var tenders = pay(total);
            // Cash and check tenders are summed, but only the first check's number is kept; card
            // payments and stored value tenders are passed through as lists.
            var settlement = new Settlement(
                total,
                tenders.Where(t => t.Kind == TenderKind.Cash).Sum(t => t.Amount),
                tenders.Where(t => t.Kind == TenderKind.Check).Sum(t => t.Amount),
                tenders.FirstOrDefault(t => t.Kind == TenderKind.Check)?.CheckNumber,
                [.. tenders.Where(t => t.Card is not null).Select(t => t.Card!)],
                [.. tenders.Where(t => t.StoredValue is not null)],
                null);
            // Every sale gets invoice number 1 here; the real numbers are assigned after all sales
            // are sorted.
            return CompletedSale.From(invoice, settlement, new InvoiceNumber(register, 1), on, station);
        }

        // The three larger sales land on days 10, 15 and 20 of the previous billing month; the
        // rest are counted back from today.
        var month = BillingMonth.Of(today).Previous;
        var log = new List<CompletedSale>();

        log.Add(Sell(
            at(month.First.AddDays(9), 11),
            null,
            [
                (ItemCode: "ALJE0", DepartmentCode: "ART", Description: "Bunny figurine set, three",
                 1, 13.50m),
                (ItemCode: "CARO1", DepartmentCode: "FURN", Description: "Child's rocking chair",
                 1, 210.00m),
                (ItemCode: "JOSA0", DepartmentCode: "TOOL", Description: "Hand plane, wooden",
                 1, 125.00m),
            ],
            Card));
        log.Add(Sell(
            at(month.First.AddDays(14), 13),
            null,
            [
                (ItemCode: "WIWA0", DepartmentCode: "MISC", Description: "Wicker hamper",
                 2, 45.00m),
                (ItemCode: "GUMO0", DepartmentCode: "GLAS", Description: "Carnival glass vase",
                 1, 58.00m),
                (ItemCode: "CARO1", DepartmentCode: "FURN", Description: "Pine dry sink",
                 1, 260.00m),
            ],
            Check));
        log.Add(Sell(
            at(month.First.AddDays(19), 14),
            null,
            [
                (ItemCode: "ALJE0", DepartmentCode: "FURN", Description: "Oak washstand",
                 1, 420.00m),
                (ItemCode: "JOSA0", DepartmentCode: "FURN", Description: "Blanket chest, pine",
                 1, 365.00m),
            ],
            Cash));
        // A gift card sold on its own and never used.
        log.Add(Sell(at(today.AddDays(-12), 10), null, [], Cash, (GiftCardUnspent, 50.00m)));
        // A 100.00 gift card sold with a dish, both paid by card.
        log.Add(Sell(
            at(today.AddDays(-10), 15),
            null,
            [
                (ItemCode: "GUMO0", DepartmentCode: "GLAS", Description: "Milk glass hen dish",
                 1, 26.00m),
            ],
            Card,
            (GiftCardPartSpent, 100.00m)));
        // A 25.00 gift card sold for cash, spent later.
        log.Add(Sell(at(today.AddDays(-9), 11), null, [], Cash, (GiftCardSpent, 25.00m)));
        // Paid from the customer's store credit.
        var pat = SampleData.Customers.Single(c => c.Id == StoreCreditPartSpentCustomer);
        // One store credit tender for the whole total, drawn from the 60.00 goodwill credit posted
        // in StoredValue five days earlier.
        log.Add(Sell(
            at(today.AddDays(-6), 13),
            pat,
            [
                (ItemCode: "MUTE0", DepartmentCode: "KITCH", Description: "Cake stand, milk glass",
                 1, 21.00m),
            ],
            total => [new Tender(TenderKind.StoreCredit, total) { StoredValue = StoredValueRef.ForCustomer(pat) }]));
        // The whole total goes on the 100.00 card sold four days earlier, leaving part of its
        // value unspent.
        log.Add(Sell(
            at(today.AddDays(-5), 12),
            null,
            [
                (ItemCode: "BOTI0", DepartmentCode: "GLAS", Description: "Cut glass punch bowl",
                 1, 34.00m),
            ],
            total => [new Tender(TenderKind.GiftCard, total) { StoredValue = GiftCardCode.Ref(GiftCardPartSpent) }]));
        // The whole 25.00 card, the rest in cash.
        log.Add(Sell(
            at(today.AddDays(-4), 11),
            null,
            [
                (ItemCode: "FISA0", DepartmentCode: "BOOK", Description: "Cookbook, 1950s",
                 1, 18.00m),
                (ItemCode: "WIWA0", DepartmentCode: "MISC", Description: "Wicker tray",
                 1, 24.00m),
            ],
            total =>
            [
                new Tender(TenderKind.GiftCard, 25.00m) { StoredValue = GiftCardCode.Ref(GiftCardSpent) },
                new Tender(TenderKind.Cash, total - 25.00m),
            ]));

        // The paid-off layaway, completed on the day of its last payment.
        var layaways = Layaways(today, register, tax, offset);
        // CompletedLayawayId is SampleId(26, 5), the id given to the fifth layaway opened in
        // Layaways; Single throws if they stop matching.
        var done = layaways.Opened.Single(o => o.Id == CompletedLayawayId);
        // Completed at 15:00 on the same day as that layaway's final payment in Layaways, so
        // completion never comes before the layaway is paid off.
        log.Add(new Layaway(done, [.. layaways.Payments.Where(p => p.LayawayId == done.Id)], null, [])
            .Complete(new InvoiceNumber(register, 1), at(today.AddDays(-21), 15), station, cashier: null));

        // Numbering runs up to the invoice the register still shows as next, so the counter's
        // value in the demo file is the next number.
        var ordered = log.OrderBy(s => s.CompletedAt).ToList();
        // Numbers end one below 10383, e.g. nine Sell calls plus the layaway make ten sales
        // numbered 10373 to 10382, leaving 10383 as the register's next number.
        var first = 10383 - ordered.Count;
        var numbered = new List<CompletedSale>();
        // Sorting by CompletedAt first makes invoice numbers rise with time; each copy differs
        // from its source only in Number, which is marked as demo.
        numbered.AddRange(ordered.Select((s, i) => s with
        {
            Number = new InvoiceNumber(register, first + i) { Demo = true },
        }));
        return numbered;
    }

    /// <summary>
    /// Two goodwill credits, each posted by the sample admin with the admin PIN entered.
    /// </summary>
    public static IReadOnlyList<StoredValueAdjustment> StoredValue(
        DateOnly today, int register, TimeSpan offset)
    {
        // Timestamps on the hour in the caller's offset, like the posting times elsewhere in this
        // class.
        PostedBy By(DateOnly day, int hour) =>
            new(new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, 0)), offset),
                $"Register {register}", Admin, AdminPinEntered: true);
        Customer Of(string id) => SampleData.Customers.Single(c => c.Id == id);

        // Goodwill credit on two customer accounts.
        return
        [
            new(SampleData.SampleId(92, 1), StoredValueRef.ForCustomer(Of(StoreCreditPartSpentCustomer)),
                60.00m, "Lamp delivered late, goodwill", By(today.AddDays(-11), 16)),
            new(SampleData.SampleId(92, 2), StoredValueRef.ForCustomer(Of(StoreCreditCustomer)),
                35.00m, "Chipped mirror, goodwill", By(today.AddDays(-8), 14)),
        ];
    }

    /// <summary>
    /// Opens five layaways in different states and returns them with their payments and the one
    /// cancellation; every deposit is also recorded as the layaway's first payment.
    /// </summary>
    public static SampleLayaways Layaways(
        DateOnly today, int register, TaxSetup tax, TimeSpan offset)
    {
        ArgumentNullException.ThrowIfNull(tax);
        var station = $"Register {register}";
        // Store's copy of the layaway settings, switched on, gives each layaway its pickup
        // deadline.
        var settings = Store.Layaways;

        var opened = new List<LayawayOpened>();
        var payments = new List<LayawayPayment>();
        var cancellations = new List<LayawayCancelled>();
        // Shared by open, pay and the refund, and incremented before each use, so payment ids run
        // 1, 2, 3… in call order across all layaways.
        var paymentNumber = 0;

        DateTimeOffset at(DateOnly day, int hour) => new(day.ToDateTime(new TimeOnly(hour, 0)), offset);

        // Posted by the station that seeded the file.
        PostedBy by(DateOnly day, int hour) =>
            new(at(day, hour), station, Operator.Station(station), AdminPinEntered: false);

        LayawayOpened open(
            int n,
            string customer,
            int daysBack,
            (string ItemCode, string DepartmentCode, string Description, decimal Price)[] lines,
            Tender deposit)
        {
            var day = today.AddDays(daysBack);
            var on = at(day, 11);
            var invoice = new Invoice(tax);
            invoice.SetCustomer(SampleData.Customers.Single(c => c.Id == customer));
            foreach (var line in lines)
            {
                invoice.AddLine(
                    InvoiceLine.Create(
                        line.ItemCode, line.DepartmentCode, line.Description, 1, line.Price,
                        0, true,
                        SampleData.ItemTypes.First(t => t.Code == line.DepartmentCode).TaxCategory),
                    on);
            }

            // The pickup deadline is the open day plus the configured number of days, e.g. a
            // layaway opened 20 days ago with a 30-day setting is due in 10 days.
            var o = LayawayOpened.From(
                invoice, SampleData.SampleId(26, n), on, station, cashier: null,
                pickupBy: day.AddDays(settings.Days), deposit: deposit.Amount, settings);
            opened.Add(o);
            // Deposits are posted at 11:00, the same time the layaway is opened.
            payments.Add(new LayawayPayment(SampleData.SampleId(27, ++paymentNumber), o.Id, deposit, by(day, 11)));
            return o;
        }

        void pay(LayawayOpened layaway, int daysBack, Tender tender)
        {
            payments.Add(new LayawayPayment(
                SampleData.SampleId(27, ++paymentNumber), layaway.Id, tender,
                by(today.AddDays(daysBack), 10)));
        }

        // One still open and owing.
        var first = open(
            1,
            StoreCreditPartSpentCustomer,
            daysBack: -20,
            [
                (ItemCode: "CARO1", DepartmentCode: "TOYS", Description: "Doll house, Victorian", Price: 180.00m),
                (ItemCode: "GUMO0", DepartmentCode: "KITCH", Description: "Butter churn", Price: 65.00m),
            ],
            deposit: new Tender(TenderKind.Cash, 60.00m));
        // Leaves a balance: 180.00 plus 65.00 plus tax, against 60.00 and 50.00 paid.
        pay(first, daysBack: -6, new Tender(TenderKind.Check, 50.00m, CheckNumber: "2214"));

        // One paid off in three payments.
        var done = open(
            2,
            "C1001",
            daysBack: -30,
            [(ItemCode: "JOSA0", DepartmentCode: "FURN", Description: "Pie safe, punched tin", Price: 240.00m)],
            deposit: new Tender(TenderKind.Cash, 60.00m));
        // Brings the total paid to 160.00: the 60.00 deposit plus 100.00 by card.
        pay(done, daysBack: -15, new Tender(
            TenderKind.Card, 100.00m,
            Card: new CardPayment(100.00m, "Visa", "4321", processorReference: "SAMPLE")));
        // The last payment is whatever remains.
        pay(done, daysBack: -2, new Tender(TenderKind.Cash, done.Totals.Total - 160.00m));

        // One long open with only its deposit paid.
        open(
            3,
            "C1004",
            daysBack: -74,
            [
                (ItemCode: "HOPI0", DepartmentCode: "ART", Description: "Oil painting, barn in snow", Price: 125.00m),
                (ItemCode: "TWBU0", DepartmentCode: "JEWL", Description: "Locket, gold-filled", Price: 38.00m),
            ],
            deposit: new Tender(TenderKind.Cash, 35.00m));

        // One the customer cancelled, the deposit refunded in cash.
        var returned = open(
            4,
            "C1005",
            daysBack: -40,
            [
                (ItemCode: "DUPE0", DepartmentCode: "FURN", Description: "Hall tree, oak", Price: 195.00m),
            ],
            deposit: new Tender(TenderKind.Check, 45.00m, CheckNumber: "8810"));
        // Refund policy with both amounts zero; the refund itself is recorded in the next
        // statement as a payment.
        cancellations.Add(new LayawayCancelled(
            SampleData.SampleId(28, 1), returned.Id,
            LayawayCancelPolicy.Refund, 0m, 0m,
            "The customer changed their mind", by(today.AddDays(-12), 14)));
        // A negative cash payment at the same time as the cancellation returns the 45.00 check
        // deposit, bringing the layaway's net paid to zero.
        payments.Add(new LayawayPayment(
            SampleData.SampleId(27, ++paymentNumber), returned.Id, new Tender(TenderKind.Cash, -45.00m),
            by(today.AddDays(-12), 14)));

        // One paid off on the day its sale is completed.
        var owed = open(
            5,
            StoreCreditCustomer,
            daysBack: -50,
            [
                (ItemCode: "BOTI0", DepartmentCode: "MISC", Description: "Brass bed warmer", Price: 88.00m),
            ],
            deposit: new Tender(TenderKind.Cash, 20.00m));
        // Paid off 21 days back, the same day Sales completes this layaway through
        // CompletedLayawayId.
        pay(owed, daysBack: -21, new Tender(TenderKind.Cash, owed.Totals.Total - 20.00m));

        return new SampleLayaways(opened, payments, cancellations);
    }

    /// <summary>
    /// Two carts put on hold minutes before now, the older one with no customer and the newer
    /// one naming a customer, each invoiced against the given tax setup.
    /// </summary>
    public static IReadOnlyList<(Invoice Invoice, string Description, DateTimeOffset HeldAt)> HeldCarts(
        DateTimeOffset now, TaxSetup tax)
    {
        // Lines are built as in Sales, one of each item, with the tax category looked up by
        // department code.
        ArgumentNullException.ThrowIfNull(tax);
        (Invoice Invoice, string Description, DateTimeOffset HeldAt) held(
            string description,
            DateTimeOffset at,
            Customer? customer,
            params (string ItemCode, string DepartmentCode, string Description, decimal Price)[] lines)
        {
            var invoice = new Invoice(tax);
            invoice.SetCustomer(customer);
            foreach (var line in lines)
            {
                invoice.AddLine(
                    InvoiceLine.Create(
                        line.ItemCode, line.DepartmentCode, line.Description, 1, line.Price,
                        0, true,
                        SampleData.ItemTypes.First(t => t.Code == line.DepartmentCode).TaxCategory),
                    at);
            }
            return (invoice, description, at);
        }

        // Both carts are held at times counted back from now, 70 and 25 minutes, so the order
        // between them holds at any clock time.
        return
        [
            held(
                "Gone to the car for cash",
                now.AddMinutes(-70),
                null,
                (ItemCode: "BOTI0", DepartmentCode: "MISC", Description: "Oil lamp, brass", Price: 64.00m),
                (ItemCode: "MUTE0", DepartmentCode: "KITCH", Description: "Tea cups, set of four", Price: 28.00m)),
            held(
                "Example, Pat - asking her husband",
                now.AddMinutes(-25),
                SampleData.Customers.Single(c => c.Id == StoreCreditPartSpentCustomer),
                (ItemCode: "GUMO0", DepartmentCode: "GLAS", Description: "Depression glass bowl, green", Price: 32.00m),
                (ItemCode: "WIWA0", DepartmentCode: "FURN", Description: "Wicker plant stand", Price: 48.00m)),
        ];
    }

    /// <summary>
    /// Rent for last month and this one, a check and a cash payment, and last month's
    /// settlement with its checks printed. No posting is stamped later than now.
    /// </summary>
    public static void PostDealerAccounts(
        DealerAccountBook book, DateTimeOffset now, string stationName)
    {
        // Order matters: both rent charges and the check payment come before the settlement
        // preview, and checks are printed only after the settlement is posted.
        ArgumentNullException.ThrowIfNull(book);
        var today = BusinessDate.Of(now);
        var billedMonth = BillingMonth.Of(today);
        var lastMonth = billedMonth.Previous;

        // Clamps to now, e.g. 08:00 on the month's first day becomes now if the demo starts at
        // 07:30 that day, so no posting lies in the future.
        PostedBy at(DateOnly day, int hour, int minute = 0)
        {
            var when = new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, minute)), now.Offset);
            return new(when < now ? when : now, stationName, Operator.Station(stationName), AdminPinEntered: false);
        }
        // Same clamping as at, but posted as the sample admin with the PIN entered, as the
        // settlement and check printing use.
        PostedBy admin(DateOnly day, int hour, int minute = 0)
        {
            var when = new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, minute)), now.Offset);
            return new(when < now ? when : now, stationName, Admin, AdminPinEntered: true);
        }

        book.ChargeRent(lastMonth, at(lastMonth.First, 8));
        book.TakePayment(
            "QUBA0", new Tender(TenderKind.Check, 110.00m, "3302"),
            at(lastMonth.First.AddDays(4), 10), "Rent, by check");

        // This month's rent at 08:00 on its first day, an hour before last month is settled at
        // 09:00.
        book.ChargeRent(billedMonth, at(billedMonth.First, 8));
        var stamped = admin(billedMonth.First, 9);
        // The preview is computed from the book as it stands after the rent and the check payment;
        // WithCheckNumbers then numbers its checks from 1001 before it is posted.
        var preview = book.PreviewSettlement(lastMonth, stamped);
        book.PostSettlement(preview.WithCheckNumbers("1001"), "1001", stamped);
        // Printed ten minutes after posting; the same starting number 1001 is used here and in the
        // settlement.
        book.PrintChecks(lastMonth, first: 1001, admin(billedMonth.First, 9, 10));

        // A cash payment dated the day before today, or today on the month's first day.
        book.TakePayment(
            "BOTI0", new Tender(TenderKind.Cash, 125.00m),
            at(today > billedMonth.First ? today.AddDays(-1) : today, 11),
            "Last month's rent");
    }

    /// <summary>
    /// Each tender helper puts the whole total on one tender of its kind.
    /// </summary>
    private static IReadOnlyList<Tender> Cash(decimal total) => [new(TenderKind.Cash, total)];

    /// <summary>
    /// The card sales all use the same sample card and processor reference.
    /// </summary>
    private static IReadOnlyList<Tender> Card(decimal total) =>
        [
            new(TenderKind.Card, total, Card: new CardPayment(total, "Visa", "4321", processorReference: "SAMPLE")),
        ];

    /// <summary>
    /// The check sales all use check number 1052.
    /// </summary>
    private static IReadOnlyList<Tender> Check(decimal total) =>
        [new(TenderKind.Check, total, CheckNumber: "1052")];

    /// <summary>
    /// The sample store with store credit allowed and layaways switched on; Layaways reads its
    /// layaway settings from here.
    /// </summary>
    public static StoreSettings Store { get; } = SampleData.Store with
    {
        AllowStoreCredit = true,
        Layaways = SampleData.Store.Layaways with { On = true },
    };

    /// <summary>
    /// Must stay equal to the id open gives layaway 5 in Layaways.
    /// </summary>
    private static readonly Guid CompletedLayawayId = SampleData.SampleId(26, 5);

    /// <summary>
    /// The operator named on goodwill credits and on the dealer settlement and check printing.
    /// </summary>
    private static readonly Operator Admin = Operator.Admin("u-sample-admin", "Admin");
}
