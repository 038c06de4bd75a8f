using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Sales;

/// <summary>The record of a finished sale: what was sold (as keyed), the totals the customer was shown, and how it was paid.
///
/// Deliberately self-contained — totals and change are stored rather than recomputed — so a sale reads the same later,
/// after the settings have moved on.</summary>
public sealed record CompletedSale
{
    /// <summary>
    /// The parameters follow the same order as Deconstruct's outputs.
    /// </summary>
    public CompletedSale( [DisallowNull] InvoiceNumber  Number, DateTimeOffset       CompletedAt,                           [DisallowNull] string                      StationName, [DisallowNull] IReadOnlyList<InvoiceLine>                  Lines,                           Customer?                   Customer, decimal                 StoreDiscountPercent, bool             TaxExempt,                              [DisallowNull] InvoiceTotals               Totals,                     [DisallowNull] IReadOnlyList<Tender>         Tenders, decimal                        ChangeDue,             Operator?                  Cashier = default ) {
        this.CompletedAt = CompletedAt;
        this.StationName = StationName;
        this.Lines = Lines;
        this.Customer = Customer;
        this.StoreDiscountPercent = StoreDiscountPercent;
        this.TaxExempt = TaxExempt;
        this.Totals = Totals;
        this.Tenders = Tenders;
        this.ChangeDue = ChangeDue;
        this.Cashier = Cashier;
        this._number = Number;
        // These match the property defaults, so a sale built through this constructor starts with
        // no gift cards and no loaded balances.
        this.GiftCards = Array.Empty<GiftCardSale>();
        this.LoadedBalances = NoLoads;
    }

    /// <summary>When the sale was completed.</summary>
    public DateTimeOffset CompletedAt { get; init; }

    /// <summary>Which station rang it up.</summary>
    public string StationName { get; init; }

    /// <summary>What the customer carried.</summary>
    public IReadOnlyList<InvoiceLine> Lines { get; init; }

    /// <summary>
    /// The customer attached at the sale; null for an anonymous sale.
    /// </summary>
    public Customer? Customer { get; init; }

    private readonly InvoiceNumber _number;

    /// <summary>The sale's invoice number, marked as a void or a return when the sale is one.</summary>
    public InvoiceNumber Number { get => this.IsVoid ? this._number.As( InvoiceKind.Void ) : this.IsReturn ? this._number.As( InvoiceKind.Return ) : this._number; init => this._number = value; }

    public IReadOnlyList<GiftCardSale> GiftCards { get; init; } = Array.Empty<GiftCardSale>();

    /// <summary>The balances recorded for the gift cards this sale loaded; empty when none were recorded.</summary>
    public IReadOnlyDictionary<string, decimal> LoadedBalances { get; init; } = NoLoads;

    /// <summary>
    /// One shared empty dictionary serves every sale with no loads. It is only exposed through the
    /// read-only interface.
    /// </summary>
    static readonly IReadOnlyDictionary<string, decimal> NoLoads = new System.Collections.Generic.Dictionary<string, decimal>();

    /// <summary>
    /// Set when the sale completes a layaway; null otherwise.
    /// </summary>
    public Guid? LayawayOf { get; init; }

    /// <summary>
    /// The percentage as keyed; the amount it removed is stored separately in StoreDiscountAmount.
    /// </summary>
    public decimal StoreDiscountPercent { get; init; }

    /// <summary>What the store discount knocked off the sale. Zero if none.</summary>
    public decimal StoreDiscountAmount { get; init; }

    /// <summary>The approval of that discount, if one was needed. <c>Null</c> otherwise.</summary>
    public DiscountApproval? StoreDiscountApproval { get; init; }

    /// <summary>
    /// Stored as it stood at the sale, so later tax changes don't alter how it reads.
    /// </summary>
    public bool TaxExempt { get; init; }

    /// <summary>
    /// Stored, not recomputed from the lines, so the record keeps the figures the customer was
    /// shown.
    /// </summary>
    public InvoiceTotals Totals { get; init; }

    /// <summary>
    /// The tenders as settled, in the settlement's order.
    /// </summary>
    public IReadOnlyList<Tender> Tenders { get; init; }

    /// <summary>
    /// The change given back. Any amount above zero also makes TookCash true.
    /// </summary>
    public decimal ChangeDue { get; init; }

    /// <summary>Who rang it up; null when no cashier was recorded.</summary>
    public Operator? Cashier { get; init; }

    /// <summary>Set when this sale is a return made with a receipt: the number of the receipt the goods came back on. Null otherwise;
    /// <see cref="IsReturn"/> is true for returns with a receipt (this) or without one (<see cref="NoReceipt"/>).</summary>
    public InvoiceNumber? ReturnOf { get; init; }

    /// <summary>Set when the return was taken without a receipt: the approval for it. Null when the return came in with its receipt
    /// (<see cref="ReturnOf"/>) or the sale isn't a return at all. See <see cref="IsReturn"/>.</summary>
    public NoReceiptApproval? NoReceipt { get; init; }

    /// <summary>Whether this sale is a void.</summary>
    public bool IsVoid => this.Void is not null;

    /// <summary>Set when the whole sale was voided: the approval for it. Null otherwise.</summary>
    public VoidApproval? Void { get; init; }

    /// <summary>Whether this sale only took gift cards back.</summary>
    public bool IsCardsBackOnly => this.CardsBack is not null;

    /// <summary>Set when there were no goods on this sale, only gift cards coming back: the approval for it.
    /// See <see cref="IsCardsBackOnly"/>.</summary>
    public VoidApproval? CardsBack { get; init; }

    /// <summary>Whether this sale is a return, with a receipt (<see cref="ReturnOf"/>) or without one (<see cref="NoReceipt"/>).</summary>
    public bool IsReturn => ReturnOf is not null || NoReceipt is not null;

    /// <summary>Whether any of this sale's payment moved cash — a cash tender, or change given back.</summary>
    public bool TookCash => this.Tenders.Any( t => t.Kind == TenderKind.Cash ) || this.ChangeDue > 0;

    /// <summary>The day the sale counts on: <see cref="CountsOn"/> if set, else <see cref="RungOn"/>.</summary>
    public DateOnly Day => this.CountsOn ?? this.RungOn;

    /// <summary>The business date of <see cref="CompletedAt"/> — the day the sale rang up on.</summary>
    public DateOnly RungOn => BusinessDate.Of( this.CompletedAt );

    /// <summary>The day the sale is counted against when it's not the day it rang up.
    /// Null = it counts on <see cref="RungOn"/>.</summary>
    [JsonIgnore]
    public DateOnly? CountsOn { get; init; }

    /// <summary>Whether this one is counting on a day other than the one it rang up.</summary>
    public bool CountsLater => this.CountsOn is { } later && later != this.RungOn;

    /// <summary>Completes a prepared sale, turning it into the record of the sale itself, after checking that the settlement,
    /// the tax setup, any store credit and any cash discount agree with the invoice.</summary>
    public static CompletedSale From( Invoice invoice,
                                      Payments.Settlement settlement,
                                      InvoiceNumber number,
                                      DateTimeOffset completedAt,
                                      string stationName,
                                      Operator? cashier = null ) {
        // Both inputs are required; the number, time and station are taken as given.
        ArgumentNullException.ThrowIfNull( invoice ); ArgumentNullException.ThrowIfNull( settlement );

        // The totals are taken once from the invoice and stored as shown, and the settlement is
        // checked against that same object.
        InvoiceTotals totals = invoice.Totals;
        // The settlement must have been worked out against this invoice's total.
        if( settlement.Total != totals.Total )
            throw new InvalidOperationException( "The payment was worked out against a different total." );
        // A settlement that cannot complete is expected to explain why in Problem, and that text
        // becomes the error message.
        if( !settlement.CanComplete )
            throw new InvalidOperationException( settlement.Problem! );
        // A tax setup with a problem blocks completion, so no record is written under a broken tax
        // configuration.
        if( invoice.TaxSetup.Problem is { } taxSetupProblem )
            throw new InvalidOperationException( taxSetupProblem );

        // Store credit is spent only by the attached customer it belongs to.
        if( settlement.StoredValue.Any( t => t.Kind == TenderKind.StoreCredit ) &&
            ( invoice.Customer is null || settlement.StoredValue.Any( t => t.Kind == TenderKind.StoreCredit &&
                                                                           t.StoredValue.AccountId != StoredValueRef.ForCustomer( invoice.Customer ).AccountId ) ) )
            throw new InvalidOperationException( "Store credit is spent only by the customer it belongs to: attach them (F3 finds them)." );

        // The lines are copied into an EquatableList so later edits to the invoice cannot reach
        // the record, and so two sales with equal lines compare equal as records.
        var lines = ( IReadOnlyList<InvoiceLine> )new EquatableList<InvoiceLine>( [ .. invoice.Lines] );
        if( invoice.CashDiscount is { } given ) {
            // The cash discount must match what the settled payments earn; it is then shared over the lines.
            var plan = CashDiscountPlan.For( invoice, given.Terms );
            // The discount is worked out again from the part of the settlement that does not earn
            // it and must come out exactly as given. A discount priced against other tenders than
            // the ones actually paid is refused rather than recorded.
            if( plan.DiscountFor( plan.NonEligibleFor( settlement ) ) != given.Amount )
                throw new InvalidOperationException( "The cash discount was worked out against different payments." );
            // Sharing happens only after that check, so the per-line cash discounts always add up
            // to an amount the payments earned.
            lines = CashDiscountPlan.ShareOverLines( lines, given.Amount );
        }
        // A missing operator stays null and the sale is recorded with no cashier. The store
        // discount amount, its approval and the cash discount are copied from the invoice
        // unchanged.
        return new CompletedSale( number, completedAt, stationName, lines, invoice.Customer, invoice.StoreDiscountPercent, invoice.TaxExempt,
                                  totals, settlement.Tenders(), settlement.ChangeDue, cashier?.AsCashier() ) {
            GiftCards          = new EquatableList<GiftCardSale>( [ .. invoice.GiftCards] ),
            StoreDiscountAmount   = invoice.StoreDiscountAmount,
            StoreDiscountApproval = invoice.StoreDiscountApproval,
            CashDiscount       = invoice.CashDiscount
        };
    }

    /// <summary>The cash discount, set only when the sale carried one.</summary>
    public CashDiscountGiven? CashDiscount { get; init; }

    /// <summary>What of this <em>line</em> is owed its vendor: the line's amount, less its cash discount when the vendors carry it.</summary>
    public decimal VendorAmount( InvoiceLine line ) {
        ArgumentNullException.ThrowIfNull( line );
        // Vendors bear the cash discount only when the sale has one and its terms say they carry
        // it; otherwise they are owed the full line amount. For example, a line of 100.00 with
        // 3.00 of cash discount is owed 97.00 when vendors carry it, and 100.00 when they don't.
        return this.CashDiscount?.Terms is { VendorsCarry: true }
            ? line.Amount - line.CashDiscount
            : line.Amount;
    }

    /// <summary>The vendor-carried portion of a line's cash discount on this sale: <c>0</c> when the vendor didn't carry it.</summary>
    public decimal VendorCashDiscount( InvoiceLine line ) {
        ArgumentNullException.ThrowIfNull( line );
        // This is the difference from VendorAmount. In the example above it is 3.00 when vendors
        // carry the discount and 0 otherwise.
        return line.Amount - this.VendorAmount( line );
    }

    /// <summary>Whether the sale carries a dollar discount, on the sale itself or on any line.</summary>
    public bool HasDollarDiscount => this.StoreDiscountAmount != 0 || this.Lines.Any( static l => l.HasDollarDiscount );

    /// <summary>
    /// The outputs follow the constructor's order, but Number is the marked one from the getter,
    /// not the stored value. Init-only extras such as GiftCards, ReturnOf, Void and CashDiscount
    /// are not included.
    /// </summary>
    public void Deconstruct( out InvoiceNumber Number, out DateTimeOffset CompletedAt, out string StationName, out IReadOnlyList<InvoiceLine> Lines,
                             out Customer? Customer, out decimal StoreDiscountPercent, out bool TaxExempt, out InvoiceTotals Totals,
                             out IReadOnlyList<Tender> Tenders, out decimal ChangeDue, out Operator? Cashier ) {
        Number = this.Number;
        CompletedAt = this.CompletedAt;
        StationName = this.StationName;
        Lines = this.Lines;
        Customer = this.Customer;
        StoreDiscountPercent = this.StoreDiscountPercent;
        TaxExempt = this.TaxExempt;
        Totals = this.Totals;
        Tenders = this.Tenders;
        ChangeDue = this.ChangeDue;
        Cashier = this.Cashier;
    }
}
