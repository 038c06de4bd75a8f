using JalmeTia.Core;
using JalmeTia.Core.Payments;
using TenderDto = JalmeTia.Core.Payments.Tender;

namespace JalmeTia.ViewModels.Sale;

/// <summary>A gift card or basic-value voucher applied during a sale, pending commit.</summary>
public sealed record StoredValueApplied(TenderDto Tender, decimal BalanceLeft)
{
    /// <summary>The receipt line text together with the remaining balance.</summary>
    public string Text => $"{Tender.StoredValue?.Label}  {Money.Format(Tender.Amount)}  ({Money.Format(BalanceLeft)} left)";
}

/// <summary>An amount already approved on the standalone card machine, pending commit.</summary>
public sealed record MachineCardPayment(decimal Amount)
{
    /// <summary>The receipt line text, the card tender label together with its amount.</summary>
    public string Text => TenderDto.OnSeparateMachine(Amount).Label + " " + Money.Format(Amount) + " approved";
}
