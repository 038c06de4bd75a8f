/*
 * Holds the store's saved feature settings as editable flags, text fields and choice objects, and
 * Apply rebuilds store settings from them. The constructor reads the store once: _loaded and
 * _versions stay fixed and are the base for every save. Numbers stay as text, so a half-typed
 * value can remain in a field until Validate rejects it. The LineFields property starts from the
 * loaded line fields and applies each choice's Shown and Required through With, so a field with no
 * choice keeps its loaded rule. The dealer label comes from the trimmed Dealer name text, or from
 * the loaded label when there is no Dealer choice.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.StoredValue;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The shop's optional features: returns, sale voids, line fields, gift cards,
/// layaways, card fees and the cash discount.
/// </summary>
public sealed partial class FeaturesSectionViewModel : SettingsSectionViewModel
{
    public override string Title => "Features";

    public override bool OnCards => true;

    /// <summary>
    /// One space-separated string of lowercase keywords, including words that appear only in the
    /// help texts, such as surcharge and dual pricing.
    /// </summary>
    public override string SearchTerms =>
        "refunds voids void a sale admin pin options line fields " +
        "card fee surcharge convenience adjustment credit debit cash discount cash price dual pricing " +
        "end of day lock closed day";

    protected override string LeaseSection => "features";

    public const string CloseCardBatchHelp =
        "Off by default: the card processor closes the day's card batch on its own schedule. On: each " +
        "register's Z report for today closes that register's card terminal batch (a terminal that can - " +
        "Dejavoo SPIn) and sends it to the processor. Either way, Alt+B on the daily close sets the " +
        "processor's batch beside the register's cards.";

    private readonly ISettingsStore _store;
    /// <summary>
    /// Settings as read at construction; Apply compares edits against this value and carries over
    /// every field that this section does not edit.
    /// </summary>
    private readonly StoreSettings _loaded;
    private readonly IReadOnlyDictionary<string, Guid> _versions;
    /// <summary>
    /// True when no refund choice was passed in; only then does Apply write the refund PIN rule.
    /// </summary>
    private readonly bool _ownsRefundChoice;

    public FeaturesSectionViewModel(ISettingsStore store, PermissionChoice? refund = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _loaded = store.Store;
        _versions = store.StoreVersions();
        // Each First lookup picks the list's own Choice instance whose Value equals the saved
        // value. The lists are set by property initializers, which run before this body, so they
        // are filled by this point. First throws if a saved value has no entry in its list.
        StoreDiscountChoice = StoreDiscountChoices.First(c => c.Value == store.Store.StoreDiscount);
        AllowReturns = store.Store.AllowReturns;
        AllowSaleVoids = store.Store.SaleVoids.On;
        // One LineFieldChoice for each field in LineFieldSettings.All, starting from its saved
        // rule; only Dealer gets the saved label as editable name text, and the others get null.
        LineFieldChoices =
        [
            .. LineFieldSettings.All.Select(field => new LineFieldChoice(
                field,
                store.Store.LineFields.For(field),
                field == LineField.Dealer ? store.Store.LineFields.DealerLabel : null))
        ];
        DiscountChoice = DiscountChoices.First(c => c.Value == store.Store.LineFields.Discount);

        var giftCards = store.Store.GiftCards;
        GiftCards = giftCards.On;
        GiftCardMinimumText = Money.Format(giftCards.Minimum);
        GiftCardMaximumText = Money.Format(giftCards.Maximum);
        PreprintedCodes = giftCards.PreprintedCodes;
        AllowStoreCredit = store.Store.AllowStoreCredit;

        var layaways = store.Store.Layaways;
        Layaways = layaways.On;
        // Percents go through NumberText and gift card amounts through Money; days use the
        // invariant culture, not the user's.
        DepositPercentText = NumberText.Percent(layaways.MinimumDepositPercent);
        LayawayDaysText = layaways.Days.ToString(CultureInfo.InvariantCulture);
        CancelPolicy = CancelPolicies.First(c => c.Value == layaways.Cancel);
        FeePercentText = NumberText.Percent(layaways.FeePercent);

        // The card fee and cash discount fields start from the saved values, so an untouched
        // section rebuilds values that Apply can compare with the loaded ones.
        var fees = store.Store.CardFees;
        CreditCardFeeText = NumberText.Percent(fees.CreditPercent);
        DebitCardFeeText = NumberText.Percent(fees.DebitPercent);
        CardFeeNameText = fees.Name;
        RefundCardFee = fees.RefundFee;
        CardFeeOnVendorAndLayawayMoney = fees.OnVendorAndLayawayMoney;
        CloseCardBatchAtZ = fees.CloseCardBatchAtZ;

        var cash = store.Store.CashDiscount;
        CashDiscountPercentText = NumberText.Percent(cash.Percent);
        CashDiscountNameText = cash.Name;
        CashDiscountCarrier = CashDiscountCarriers.First(c => c.Value == cash.VendorsCarry);
        CashDiscountOnCash = cash.OnCash;
        CashDiscountOnCheck = cash.OnCheck;
        CashDiscountOnStoredValue = cash.OnStoredValue;

        // Apply rebuilds DayClose only when this flag differs from the loaded one.
        LockClosedDays = store.Store.DayClose.LockClosedDays;
        // A caller that passes its own refund choice keeps the job of saving it; otherwise the
        // choice is built from whether the admin PIN is already needed for Refund.
        _ownsRefundChoice = refund is null;
        RefundChoice = refund ?? new PermissionChoice(
            Permission.Refund, store.Store.Security.AdminPinNeededFor(Permission.Refund));
    }

    /// <summary>
    /// Every StoreDiscountMode the saved settings can hold needs an entry here, or the
    /// constructor's First lookup throws.
    /// </summary>
    public IReadOnlyList<Choice<StoreDiscountMode>> StoreDiscountChoices { get; } =
    [
        new(StoreDiscountMode.Both, "Percent or dollars"),
        new(StoreDiscountMode.PercentOnly, "Percent only"),
        new(StoreDiscountMode.DollarsOnly, "Dollars only"),
        new(StoreDiscountMode.Off, "Off (no F6)")
    ];

    /// <summary>
    /// CommunityToolkit generates a public property with change notification for each field; the
    /// constructor assigns through those properties.
    /// </summary>
    [ObservableProperty] private Choice<StoreDiscountMode> _storeDiscountChoice;
    [ObservableProperty] private bool _allowReturns;
    [ObservableProperty] private bool _lockClosedDays;
    [ObservableProperty] private bool _allowSaleVoids;

    /// <summary>Built from LineFieldSettings.All, so a new line field appears
    /// here on its own.</summary>
    public IReadOnlyList<LineFieldChoice> LineFieldChoices { get; }

    public IReadOnlyList<Choice<LineDiscountMode>> DiscountChoices { get; } =
    [
        new(LineDiscountMode.Both, "Percent or dollars"),
        new(LineDiscountMode.PercentOnly, "Percent only"),
        new(LineDiscountMode.DollarsOnly, "Dollars only"),
        new(LineDiscountMode.Disabled, "Off (shown only while a vendor has a sale)")
    ];

    /// <summary>
    /// The chosen Value goes to LayawaySettings along with FeePercentText, which is parsed whatever
    /// policy is chosen.
    /// </summary>
    public IReadOnlyList<Choice<LayawayCancelPolicy>> CancelPolicies { get; } =
    [
        new(LayawayCancelPolicy.Refund, "Give every payment back"),
        new(LayawayCancelPolicy.StoreCredit, "Put the payments on the customer's store credit"),
        new(LayawayCancelPolicy.ForfeitFee, "Keep a fee, give the rest back")
    ];

    /// <summary>
    /// Its Value becomes LineFields.Discount.
    /// </summary>
    [ObservableProperty] private Choice<LineDiscountMode> _discountChoice;

    /// <summary>The loaded line fields with the choices made here, the dealer
    /// label and the line discount mode.</summary>
    public LineFieldSettings LineFields => LineFieldChoices.Aggregate(
            _loaded.LineFields,
            (all, c) => all.With(c.Field, new LineFieldRule(c.Shown, c.Required)))
        with { DealerLabel = LineFieldChoices.FirstOrDefault(c => c.Field == LineField.Dealer)?.NameText.Trim()
                             ?? _loaded.LineFields.DealerLabel, Discount = DiscountChoice.Value };

    /// <summary>
    /// Gift card amounts are held as money-formatted text; they must pass Build's checks before
    /// GiftCards and AllowStoreCredit are saved.
    /// </summary>
    [ObservableProperty] private bool _giftCards;
    [ObservableProperty] private string _giftCardMinimumText = "";
    [ObservableProperty] private string _giftCardMaximumText = "";
    [ObservableProperty] private bool _preprintedCodes;

    [ObservableProperty] private bool _allowStoreCredit;
    /// <summary>
    /// Layaway numbers are text as well; Build parses them and LayawaySettings judges them.
    /// </summary>
    [ObservableProperty] private bool _layaways;
    [ObservableProperty] private string _depositPercentText = "";
    [ObservableProperty] private string _layawayDaysText = "";
    [ObservableProperty] private Choice<LayawayCancelPolicy> _cancelPolicy;
    [ObservableProperty] private string _feePercentText = "";

    /// <summary>The percent added to a credit and to a debit card payment; both
    /// 0 is no fee.</summary>
    [ObservableProperty] private string _creditCardFeeText = "";
    /// <summary>
    /// Parsed together with the credit percent in BuildCardFees; if either fails to parse, neither
    /// is saved.
    /// </summary>
    [ObservableProperty] private string _debitCardFeeText = "";

    /// <summary>The words the customer sees: Card fee, Convenience fee, Non-cash
    /// adjustment. Up to 30 characters.</summary>
    [ObservableProperty] private string _cardFeeNameText = "";

    [ObservableProperty] private bool _refundCardFee;

    /// <summary>Whether the fee also goes on a vendor's money and a layaway's
    /// money.</summary>
    [ObservableProperty] private bool _cardFeeOnVendorAndLayawayMoney;

    /// <summary>Whether each register's Z report for today closes that register's
    /// card terminal batch.</summary>
    [ObservableProperty] private bool _closeCardBatchAtZ;

    /// <summary>
    /// Text only: nothing in this class enforces the debit rule it mentions. Only parsing and
    /// ShopCardFees.Problem stand between the text and the saved percents.
    /// </summary>
    public static string CardFeesHelp =>
        "Best: have your card processor add the fee itself (its own surcharge or dual pricing program) " +
        "and leave both percents here at 0 - the register then books what the terminal added. These " +
        "percents are for a shop whose processor cannot. Both 0, the default: no fee, and the register " +
        "never asks. Either above 0: the register asks credit or debit before every card, adds the fee " +
        "to what the customer pays by card and sends the two as one charge; the fee goes on the receipt " +
        "under the name above and on the day's close as the shop's own, not any vendor's. Set them by " +
        "the law where the shop is: in Pennsylvania a surcharge may not be charged on debit cards, so " +
        "leave the debit percent at 0.";

    /// <summary>
    /// The {30} is a literal inside the interpolation and is not read from any other member, so the
    /// number shown has to be kept in step by hand.
    /// </summary>
    public static string CardFeeNameHelp =>
        "The words printed on the receipt and the day's close for the fee (Card fee, Convenience fee, " +
        $"Non-cash adjustment). Up to {30} characters.";

    /// <summary>Whether a return needs the admin PIN; made here unless the
    /// caller passes one in.</summary>
    public PermissionChoice RefundChoice { get; }

    /// <summary>
    /// BuildCashDiscount parses and checks the percent; the name is trimmed there before
    /// ShopCashDiscount sees it.
    /// </summary>
    [ObservableProperty] private string _cashDiscountPercentText = "";
    [ObservableProperty] private string _cashDiscountNameText = "";

    /// <summary>Who carries the discount: false the shop, true the lines'
    /// vendors.</summary>
    [ObservableProperty] private Choice<bool> _cashDiscountCarrier;

    [ObservableProperty] private bool _cashDiscountOnCash;
    [ObservableProperty] private bool _cashDiscountOnCheck;
    [ObservableProperty] private bool _cashDiscountOnStoredValue;

    /// <summary>
    /// The values for VendorsCarry; false and true each appear once, so the constructor's lookup
    /// always finds one.
    /// </summary>
    public IReadOnlyList<Choice<bool>> CashDiscountCarriers { get; } =
    [
        new(false, "The shop - every vendor is credited the posted price"),
        new(true, "The vendors - each line's vendor is credited less, and the commission is on the lower price")
    ];

    /// <summary>
    /// Text only: BuildCashDiscount passes the percent, the name, the carrier and the three
    /// payment-way flags to ShopCashDiscount, and this class applies none of the rules described
    /// here.
    /// </summary>
    public static string CashDiscountHelp =>
        "Off (0) by default. Above 0: the price on the tag is the card price, and the part of a sale " +
        "paid with a way ticked below is that percent off, before tax - the tax is on the cash price. " +
        "A split pays the card price on the card and the cash price on the rest; a card never gets it. " +
        "The receipt shows the tag prices, then the discount, then the tax. Card-network rules: the " +
        "posted price must be the card price, and the cash price is shown as a discount from it, never " +
        "as a fee on cards - your signs say so. It can be on beside the card fees above; the fee is " +
        "only ever on a card and the discount never is. Gift cards bought, layaways and vendor payments " +
        "get none.";

    public static string CashDiscountNameHelp =>
        "The words printed on the receipt and the day's close for the discount (Cash discount, Cash " +
        $"price). Up to {30} characters.";
}
