/*
 * Turns the section's edited text, flags and choices into store settings and saves them. Validate
 * calls the same builders that Apply uses, in a fixed order, and returns only the first problem it
 * finds: a line field name, then gift cards and layaways, then card fees, then the cash discount.
 * Apply starts from the settings loaded at construction and puts in each part that builds. Any
 * part whose builder fails keeps its loaded value.
 */
using JalmeTia.Core;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.StoredValue;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

public sealed partial class FeaturesSectionViewModel
{
    public override string? Validate()
    {
        // Each builder below runs only while nothing earlier has failed, so a later problem is
        // reported only after the earlier ones are fixed.
        string? fault = LineFieldChoices.Select(c => c.NameProblem).FirstOrDefault(p => p is not null);
        if (fault is null)
        {
            // Build returns null exactly when it has set a problem, so the out value is read only
            // on failure.
            fault = Build(out var leaseFault) is null ? leaseFault : null;
            if (fault is null)
            {
                fault = BuildCardFees(out var feeFault) is null ? feeFault : null;
                if (fault is null && BuildCashDiscount(out var cdFault) is null) fault = cdFault;
            }
        }
        return fault;
    }

    private JalmeTia.Core.Payments.ShopCashDiscount? BuildCashDiscount(out string? problem)
    {
        if (!NumberText.TryDecimal(CashDiscountPercentText, out var percent, 0m))
        {
            problem = "Cash discount: the percent is a number (0 for none).";
            return null;
        }
        var discount = new JalmeTia.Core.Payments.ShopCashDiscount(percent, CashDiscountNameText.Trim())
        {
            VendorsCarry = CashDiscountCarrier.Value,
            OnCash = CashDiscountOnCash,
            OnCheck = CashDiscountOnCheck,
            OnStoredValue = CashDiscountOnStoredValue
        };
        problem = discount.Problem;
        return problem is null ? discount : null;
    }

    private ShopCardFees? BuildCardFees(out string? problem)
    {
        if (!NumberText.TryDecimal(CreditCardFeeText, out var creditPercent, 0m)
            || !NumberText.TryDecimal(DebitCardFeeText, out var debitPercent, 0m))
        {
            problem = "Card fees: the credit and debit fees are percents (0 for none).";
            return null;
        }
        var fees = new ShopCardFees(creditPercent, debitPercent, CardFeeNameText.Trim())
        {
            RefundFee = RefundCardFee,
            OnVendorAndLayawayMoney = CardFeeOnVendorAndLayawayMoney,
            CloseCardBatchAtZ = CloseCardBatchAtZ
        };
        problem = fees.Problem;
        return problem is null ? fees : null;
    }

    private (GiftCardSettings GiftCards, LayawaySettings Layaways)? Build(out string? problem)
    {
        problem = null;
        // Both amounts must already be at Money.Round's precision; a value that Money.Round would
        // change is refused, not rounded. These checks run even while GiftCards is off.
        if (!NumberText.TryDecimal(GiftCardMinimumText, out var minimum, 0m)
            || !NumberText.TryDecimal(GiftCardMaximumText, out var maximum, 0m)
            || minimum <= 0 || maximum < minimum || minimum != Money.Round(minimum) || maximum != Money.Round(maximum))
        {
            problem = "Gift cards: the least and the most are amounts, the least above zero and not more than the most.";
            return null;
        }
        if (!NumberText.TryDecimal(DepositPercentText, out var depositPercent, 0m)
            || !NumberText.TryInt(LayawayDaysText, out var days)
            || !NumberText.TryDecimal(FeePercentText, out var feePercent, 0m))
        {
            problem = "Layaways: the deposit and fee are percents and the days a whole number.";
            return null;
        }
        // The on flag and the cancel policy pass through unchecked; LayawaySettings judges the
        // numbers, and its message gets the section prefix here.
        var layaways = new LayawaySettings(Layaways, depositPercent, days, CancelPolicy.Value, feePercent);
        var fault = layaways.Problem;
        if (fault is not null)
        {
            problem = "Layaways: " + fault;
            return null;
        }
        return (new GiftCardSettings(GiftCards, minimum, maximum, PreprintedCodes), layaways);
    }

    public override string? Moved() => MovedByApply();

    public override void Apply()
    {
        // When this build fails, gift cards, AllowStoreCredit and layaways stay as loaded; Apply
        // does not call Validate itself.
        var built = Build(out _);
        // WithStoreDiscount runs only when the mode changed; an unchanged mode keeps _loaded as
        // the base.
        var storeDiscount = StoreDiscountChoice.Value == _loaded.StoreDiscount
            ? _loaded
            : _loaded.WithStoreDiscount(StoreDiscountChoice.Value);
        var store = storeDiscount with
        {
            AllowReturns = AllowReturns,
            LineFields = LineFields,
            SaleVoids = _loaded.SaleVoids with { On = AllowSaleVoids }
        };
        if (built is not null)
        {
            store = store with
            {
                GiftCards = built.Value.GiftCards,
                AllowStoreCredit = AllowStoreCredit,
                Layaways = built.Value.Layaways
            };
        }
        // Card fees and the cash discount replace the loaded ones only when they build and compare
        // unequal by their != operator.
        if (BuildCardFees(out _) is { } cardFees && cardFees != _loaded.CardFees)
            store = store with { CardFees = cardFees };
        if (BuildCashDiscount(out _) is { } cashDiscount && cashDiscount != _loaded.CashDiscount)
            store = store with { CashDiscount = cashDiscount };
        if (LockClosedDays != _loaded.DayClose.LockClosedDays)
            store = store with { DayClose = new DayCloseSettings(LockClosedDays) };
        // Runs only when the constructor made RefundChoice itself; a passed-in choice leaves
        // AdminPinFor alone. Refund is removed first and added back at the end if NeedsPin, so it
        // appears at most once: [Refund, P] with NeedsPin true becomes [P, Refund].
        if (_ownsRefundChoice)
        {
            var keep = store.Security.AdminPinFor.Where(p => p is not Permission.Refund);
            store = store with
            {
                Security = store.Security with
                {
                    AdminPinFor = keep
                        .Concat(RefundChoice.NeedsPin ? [Permission.Refund] : [])
                        .ToList()
                }
            };
        }

        SaveStore(_store, _loaded, store, _versions);
    }
}
