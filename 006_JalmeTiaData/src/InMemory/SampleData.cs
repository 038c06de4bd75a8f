/*
 * Builds the fixed in-memory demo data: store settings, dealers, booths and their tenancies, item
 * types with tax categories, customers and register records, plus dealer sales and recent sales
 * dated relative to a given day. Dealers, booths and item types get fixed GUIDs from SampleId,
 * keyed by a kind number and their position in the list. Booth tenancies are built from each
 * dealer's booth code, so Dealers has to be initialized before Booths. RecentSales runs eleven
 * sales through an Invoice, numbers them upward from RecentSalesFrom, and pays each with one of
 * the tender helpers at the end.
 */
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// Sample retailer data for the demo. None of these records are real.
/// </summary>
public static class SampleData
{
    /// <summary>
    /// RecentSalesFrom below is derived from this value (10422 - 39 = 10383), so changing it also
    /// moves every invoice number that RecentSales issues.
    /// </summary>
    public const int LastIssuedSequence = 10422;

    /// <summary>The sequence number of the first sample recent sale.</summary>
    internal const int RecentSalesFrom = LastIssuedSequence - 39;

    /// <summary>
    /// The tax settings take two region codes, which are passed through here unchanged.
    /// </summary>
    public static StoreSettings Store { get; } = new(
        StoreName: "Grey's Tack Emporium",
        ReceiptFooter: "Thank you for shopping!",
        Tax: new TaxSettings("US-PA", "PA-LEBANON"));

    /// <summary>
    /// Each dealer gets SampleId(13, position + 1), so ALJE0 gets n = 1 and HOOF0 gets n = 15.
    /// Reordering or inserting entries in SampleDealers changes the IDs of every later dealer.
    /// </summary>
    public static IReadOnlyList<Dealer> Dealers { get; } = [.. SampleDealers().Select(static (d, i) => d with { Id = SampleId(13, i + 1) })];

    /// <summary>
    /// Twelve entries have a booth code, and each of those codes must match exactly one booth in
    /// SampleBooths. ZZOL0, NEIG0 and HOOF0 have no booth, so they get no tenancy from the dealer
    /// list.
    /// </summary>
    private static Dealer[] SampleDealers() =>
    [
        new("ALJE0", "Algernon Jellybean", "A-01", Active: true, CommissionPercent: null,
            AddressLine1: "12 Jellybean Lane", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0101",
            Email: "algernon@example.com", Notes: null),
        new("BOTI0", "Bramble & Tinsel", "A-04", Active: true, CommissionPercent: null,
            AddressLine1: "4 Tinsel Court", AddressLine2: "Unit B", City: "Sampleville", State: "PA", Zip: "00000", Phone: "717-555-0102"),
        new("CARO1", "Caramel Rosewood", "B-02", Active: true, CommissionPercent: null,
            AddressLine1: "PO Box 101", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0103"),
        new("DUPE0", "Dustmop Periwinkle", "B-07", Active: true, CommissionPercent: null,
            AddressLine1: "88 Periwinkle Road", AddressLine2: null, City: "Sampleville", State: "PA", Zip: "00000-0001", Phone: "717-555-0104", Email: "dustmop@example.com"),
        new("FISA0", "Fiddlesticks Sassafras", "C-03", Active: true, CommissionPercent: null,
            AddressLine1: "3 Sassafras Row", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0105"),
        new("GUMO0", "Gumdrop Moonbeam", "C-11", Active: true, CommissionPercent: null,
            AddressLine1: "7 Moonbeam Terrace", AddressLine2: null, City: "Sampleville", State: "PA", Zip: "00000", Phone: "717-555-0106",
            Notes: "Prefers statements by email."),
        new("HOPI0", "Hollyhock Pickleworth", "D-02", Active: true, CommissionPercent: null,
            AddressLine1: "19 Pickle Hill", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0107"),
        new("JOSA0", "Jolly Sawdust Workshop", "D-09", Active: true, CommissionPercent: null,
            AddressLine1: "250 Sawmill Way", AddressLine2: "Rear shop", City: "Sampleville", State: "PA", Zip: "00000", Phone: "717-555-0108",
            Email: "shop@example.com"),
        new("MUTE0", "Muffin Teacup", "E-01", Active: true, CommissionPercent: null,
            AddressLine1: "5 Teacup Close", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0109"),
        new("QUBA0", "Quibble Barnaby", "E-05", Active: true, CommissionPercent: null, Phone: "717-555-0110"),
        new("TWBU0", "Twiddle Buttonhook", "F-03", Active: true, CommissionPercent: null,
            AddressLine1: "61 Buttonhook Street", AddressLine2: null, City: "Sampleville", State: "PA", Zip: "00000", Phone: "717-555-0111"),
        new("WIWA0", "Wickerwick Wares", "F-08", Active: true, CommissionPercent: null,
            AddressLine1: "2 Wicker Green", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0112",
            Email: "wares@example.com"),
        new("ZZOL0", "Old stock (closed booth)", null, Active: false, CommissionPercent: null, Phone: "717-555-0113"),
        // Sample-only dealers, for trying the site functions. None are real.
        new("NEIG0", "Sir Neighs-a-Lot Saddlery", null, Active: true, CommissionPercent: null,
            AddressLine1: "1 Stirrup Way", AddressLine2: null, City: "Sampleville", State: "PA", Zip: "00000", Phone: "717-555-0114"),
        new("HOOF0", "Hoofington's Bridles & Bits", null, Active: true, CommissionPercent: null,
            AddressLine1: "9 Horseshoe Bend", AddressLine2: null, City: "Anytown", State: "PA", Zip: "00000", Phone: "717-555-0115",
            Email: "hoofington@example.com"),
    ];

    /// <summary>
    /// Static initializers run in textual order. SampleBooths reads Dealers, so this property must
    /// stay declared after Dealers, or Dealers would still be null when the tenancies are built.
    /// </summary>
    public static BoothList Booths { get; } = SampleBooths();

    /// <summary>
    /// kind is written as two lowercase hex digits and n as twelve zero-padded decimal digits.
    /// SampleId(13, 1) gives "0d00aaaa-aaaa-7aaa-8aaa-000000000001". A kind outside 0–255 or a
    /// negative n would not give a valid GUID string.
    /// </summary>
    internal static Guid SampleId(int kind, int n) =>
        new($"{kind:x2}00aaaa-aaaa-7aaa-8aaa-{n:000000000000}");

    /// <summary>
    /// Booths get SampleId(11, 1) through SampleId(11, 16) in array order. Their tenancies use
    /// their own fixed GUID prefix instead of SampleId.
    /// </summary>
    private static BoothList SampleBooths()
    {
        // Sixteen booths; H-01 is closed. A-06 and G-01 are not any current dealer's booth.
        var booths = new[]
        {
            new Booth(SampleId(11, 1), "A-01", 150m, "Front, by the door"),
            new Booth(SampleId(11, 2), "A-04", 125m),
            new Booth(SampleId(11, 3), "A-06", 95m, "Showcase"),
            new Booth(SampleId(11, 4), "B-02", 175m),
            new Booth(SampleId(11, 5), "B-07", 125m),
            new Booth(SampleId(11, 6), "C-03", 110m),
            new Booth(SampleId(11, 7), "C-11", 125m),
            new Booth(SampleId(11, 8), "D-02", 140m),
            new Booth(SampleId(11, 9), "D-09", 200m, "Corner, two walls"),
            new Booth(SampleId(11, 10), "E-01", 125m),
            new Booth(SampleId(11, 11), "E-05", 110m),
            new Booth(SampleId(11, 12), "F-03", 95m),
            new Booth(SampleId(11, 13), "F-08", 160m),
            new Booth(SampleId(11, 14), "G-01", 100m),
            new Booth(SampleId(11, 15), "G-02", 85m, "By the stairs"),
            new Booth(SampleId(11, 16), "H-01", 90m, "Back room, closed for repairs", Active: false),
        };

        // Every dealer's booth from the start of 2025; WIWA0's tenancy ends in October 2026.
        var code = (string c) => booths.Single(b => b.Code == c).Id;
        // Single throws if a dealer's booth code matches no booth or more than one, so a booth
        // code added to a dealer needs a matching booth above.
        var tenancies = new List<BoothTenancy>();
        // The index i counts only the dealers that have a booth, so the twelve tenancies get GUID
        // suffixes 1 through 12. The WIWA0 tenancy is the only one built here with an end date.
        tenancies.AddRange(Dealers.Where(d => d.Booth is not null)
            .Select((d, i) => new BoothTenancy(new Guid($"b0070000-0000-4000-8000-{i + 1:000000000000}"),
                code(d.Booth!), d.Code, new DateOnly(2025, 1, 1),
                d.Code == "WIWA0" ? new DateOnly(2026, 10, 31) : null)));

        // Variety over time, and not every current dealer's record: A-06 chosen in advance,
        // a since-closed booth freed.
        tenancies.Add(new BoothTenancy(new Guid("b0070000-0000-4000-8000-000000000100"), code("A-06"), "ALJE0", new DateOnly(2026, 3, 1)));
        // Suffixes 100 and 101 are above the 1–12 range used for the dealer-derived tenancies, so
        // these two cannot collide with them. This one gives ZZOL0, which has no booth of its own,
        // a tenancy on G-01 that has an end date.
        tenancies.Add(new BoothTenancy(new Guid("b0070000-0000-4000-8000-000000000101"), code("G-01"), "ZZOL0", new DateOnly(2025, 1, 1), new DateOnly(2026, 6, 30)));

        // The spread copies the tenancy list into a new array, so later changes to the local list
        // would not reach the BoothList.
        return new(booths, [.. tenancies]);
    }

    /// <summary>
    /// Item types use kind 7, so FURN gets SampleId(7, 1) and MISC gets SampleId(7, 16).
    /// RecentSales looks up tax categories here by code.
    /// </summary>
    public static IReadOnlyList<ItemType> ItemTypes { get; } = [.. SampleItemTypes().Select(static (t, i) => t with { Id = SampleId(7, i + 1) })];

    /// <summary>The sample item types, each with its tax category.</summary>
    private static ItemType[] SampleItemTypes() =>
    [
        new("FURN", "Furniture",          true, "general"),
        new("GLAS", "Glassware",          true, "general"),
        new("CLTH", "Clothing & footwear",          true, "clothing"),
        new("FORM", "Formal wear",          true, "formal-wear"),
        new("FUR",  "Fur",                  true, "fur"),
        new("JEWL", "Jewelry",                  true, "general"),
        new("BOOK", "Books",                  true, "books"),
        new("TOYS", "Toys",                  true, "general"),
        new("ART",  "Art & prints",                  true, "general"),
        new("TOOL", "Tools",                  true, "general"),
        new("KITCH", "Kitchenware",                  true, "general"),
        new("FOOD", "Packaged food",                  true, "food-grocery"),
        new("CAND", "Candy & gum",                  true, "candy-gum"),
        new("DRNK", "Soft drinks",                  true, "soft-drinks"),
        new("PREP", "Prepared food",                  true, "food-prepared"),
        new("MISC", "Miscellaneous",                  true, "general"),
    ];

    /// <summary>Sample dealer sales dated around today.</summary>
    public static IReadOnlyList<DealerSale> DealerSales(DateOnly today) =>
    [
        new(new Guid("5a1e0000-0000-4000-8000-000000000001"), "ALJE0", 15m, today.AddDays(-5), today.AddDays(8)),
        new(new Guid("5a1e0000-0000-4000-8000-000000000002"), "WIWA0", 30m, today.AddDays(-2), Note: "Moving-out sale"),
        new(new Guid("5a1e0000-0000-4000-8000-000000000003"), "BOTI0", 20m, today.AddDays(10), today.AddDays(20)),
        new(new Guid("5a1e0000-0000-4000-8000-000000000004"), "QUBA0", 10m, today.AddDays(-40), today.AddDays(-20)),
    ];

    /// <summary>
    /// Customers are not given IDs through SampleId, unlike dealers, booths and item types.
    /// </summary>
    public static IReadOnlyList<Customer> Customers { get; } =
    [
        new("C1001", "Sample, Customer", "00-0000000", "555-0100"),
        new("C1002", "Example, Pat", null, "555-0101"),
        new("C1003", "Placeholder Resale Co", "00-0000001", "555-0102"),
        new("C1004", "Test, Terry", null, null),
        new("C1005", "Demo Decorators", "00-0000002", "555-0104"),
    ];

    /// <summary>
    /// Gives a one-element list holding the founding record for the chosen register, which is
    /// register 1 by default.
    /// </summary>
    public static IReadOnlyList<RegisterRecord> Registers(int register = 1) => [Founding(register)];

    /// <summary>
    /// Registers 1 and 2, each starting from its own founding record.
    /// </summary>
    public static IReadOnlyList<RegisterRecord> TwoRegisters() => [Founding(1), Founding(2)];

    /// <summary>
    /// The founding record has the register number, an empty collection and null for the other two
    /// arguments.
    /// </summary>
    public static RegisterRecord Founding(int register) => new(register, [], null, null);

    /// <summary>The public key of a fresh ephemeral register signer.</summary>
    public static string MomentaryKey()
    {
        using EphemeralRegisterSigner signer = new(1);
        // The public key is read while the signer is still in scope. The signer is then disposed
        // when the method returns.
        return signer.Identity.PublicKey;
    }

    /// <summary>
    /// A short history of posted sales over the last few days, newest at 15:00 today, so a
    /// register does not open on an empty recent-sales list.
    /// </summary>
    public static IReadOnlyList<CompletedSale> RecentSales(DateOnly today, int register, TaxSetup tax, bool demo = false)
    {
        // The counter is pre-incremented before each sale, so the first sale is numbered 10383 and
        // the eleventh is numbered 10393.
        var sequence = RecentSalesFrom - 1;
        List<CompletedSale> sales = [];

        // Posts one sale, dated daysBack days before today at the given hour (UTC).
        void Post(int daysBack, int hour, decimal storeDiscount,
                  (string Dealer, string Type, string Description, int Quantity, decimal UnitPrice, decimal TaxRate, bool Sticker)[] lines,
                  Func<decimal, IReadOnlyList<Tender>> pay)
        {
            // daysBack 0 means today and daysBack 3 means three days before today.
            var when = new DateOnly(today.Year, today.Month, today.Day).AddDays(-daysBack);
            // The offset is zero, so hour is a UTC hour. For example, Post(2, 15, …) is 15:00 UTC
            // two days ago.
            DateTimeOffset at = new(when.Year, when.Month, when.Day, hour, 0, 0, TimeSpan.Zero);

            // Each line gets its tax category from ItemTypes by code. First throws if a tuple uses
            // a type code that is not in SampleItemTypes.
            Invoice invoice = new(tax);
            foreach (var line in lines)
                invoice.AddLine(InvoiceLine.Create(line.Dealer, line.Type, line.Description, line.Quantity, line.UnitPrice, line.TaxRate,
                    line.Sticker, ItemTypes.First(t => t.Code == line.Type).TaxCategory), at);
            // The discount is set after all lines are added, and the totals are read only after
            // both steps.
            invoice.SetStoreDiscount(storeDiscount);

            var totals = invoice.Totals;
            // The tender helper receives the invoice total, so payments always equal the total and
            // change due is fixed at zero. The lines are copied into a new collection.
            sales.Add(new(new InvoiceNumber(register, ++sequence) { Demo = demo }, at, $"Register {register}",
                [.. invoice.Lines], null, storeDiscount, false, totals, pay(totals.Total), ChangeDue: 0m));
        }

        // The tuple fields are dealer, type code, description, quantity, unit price, tax rate and
        // sticker flag. The calls run from three days back to today in rising time, so the list
        // ends up oldest first.
        Post(3, 10, 0m,
            [("ALJE0", "ART", "Blue Bunny figurine", 1, 49.95m, 0m, true), ("WIWA0", "MISC", "Wicker basket, large", 1, 22.00m, 0m, true)], Cash);
        Post(3, 14, 0m,
            [("CARO1", "TOYS", "Rocking horse, small", 1, 120.00m, 10.00m, true)], Card);
        Post(2, 11, 0m,
            [("FISA0", "MISC", "Cup cake, chocolate", 3, .99m, 0m, false), ("FISA0", "MISC", "Jam, strawberry, pint", 2, 6.50m, 0m, false)], Cash);
        // This is the only sample sale with a store discount (5).
        Post(2, 15, 5m,
            [("JOSA0", "FURN", "Work bench, unfinished", 1, 99.00m, 0m, true), ("TWBU0", "MISC", "Sewing box, wooden", 1, 38.00m, 0m, true)], Check);
        Post(1, 9, 0m,
            [("BOTI0", "MISC", "Oil lamp, brass", 2, 64.00m, 0m, true)], Card);
        // The Split tender divides this three-line sale between cash and card.
        Post(1, 13, 0m,
            [("MUTE0", "KITCH", "Spoon set, silver plate", 1, 42.00m, 0m, true), ("GUMO0", "KITCH", "Dinner plate, floral", 4, 7.50m, 0m, true), ("ALJE0", "KITCH", "Teapot, chipped spout", 1, 18.00m, 0m, true)], Split);
        Post(1, 16, 0m,
            [("CARO1", "MISC", "Quilt, star pattern", 1, 85.00m, 0m, true), ("ALJE0", "ART", "Pink Bunny figurine", 1, 44.95m, 0m, true)], Cash);
        Post(0, 10, 0m,
            [("HOPI0", "ART", "County map, framed", 1, 75.00m, 0m, true)], Card);
        Post(0, 11, 0m,
            [("TWBU0", "CLTH", "Wool coat, 1940s", 1, 65.00m, 0m, true), ("TWBU0", "JEWL", "Brooch, paste", 1, 12.00m, 0m, true)], Cash);
        Post(0, 12, 0m,
            [("QUBA0", "MISC", "Mantel clock, wind-up", 1, 110.00m, 5m, true), ("DUPE0", "FURN", "Braided rug, oval", 1, 55.00m, 0m, true)], Check);
        // The literal 0 converts to a decimal discount. The second line has quantity -1 and the
        // same dealer, description and price as the figurine line in the first sale.
        Post(0, 15, 0,
            [("WIWA0", "FURN", "Wicker chair", 1, 145.00m, 0m, true), ("ALJE0", "ART", "Blue Bunny figurine", -1, 49.95m, 0m, true)], Cash);
        // Sales come back in posting order, oldest first. The last entry is today's 15:00 sale.
        return sales;
    }

    /// <summary>
    /// A single cash tender for the whole total.
    /// </summary>
    private static IReadOnlyList<Tender> Cash(decimal total) =>
        [new(TenderKind.Cash, total, CheckNumber: null, Card: null)];

    /// <summary>
    /// A single card tender whose card payment carries the same amount and fixed sample card
    /// details.
    /// </summary>
    private static IReadOnlyList<Tender> Card(decimal total) =>
        [new(TenderKind.Card, total, CheckNumber: null, new CardPayment(total, "Visa", "4321", processorReference: "SAMPLE"))];

    /// <summary>
    /// A check carries its number.
    /// </summary>
    private static IReadOnlyList<Tender> Check(decimal total) =>
        [new(TenderKind.Check, total, CheckNumber: "1041", Card: null)];

    /// <summary>
    /// Pays half in cash and the remainder by card.
    /// </summary>
    private static IReadOnlyList<Tender> Split(decimal total)
    {
        // Card takes total - half, so the two tenders always add up to exactly the total, however
        // Money.Round rounds. For example, if 100.01 / 2 rounds to 50.00, the card pays 50.01.
        var half = Money.Round(total / 2);
        return
        [
            new(TenderKind.Cash, half, CheckNumber: null, Card: null),
            new(TenderKind.Card, total - half, CheckNumber: null, new CardPayment(total - half, "Visa", "4321", processorReference: "SAMPLE")),
        ];
    }
}
