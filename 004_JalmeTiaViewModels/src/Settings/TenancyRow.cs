using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One tenancy, as it is typed: the booth it is from, the prefix it was dealt, and the days it
/// lasted, as text so dates mid-edit need not parse yet.
/// </summary>
public sealed partial class TenancyRow : ObservableObject
{
    public TenancyRow(BoothTenancy tenancy)
    {
        ArgumentNullException.ThrowIfNull(tenancy);
        Id = tenancy.Id;
        DealerCode = tenancy.DealerCode;
        // Dates are held as text so a half-typed date can sit in the row without failing to parse.
        MoveInText = DealerSaleRow.DateText(tenancy.MoveIn);
        MoveOutText = tenancy.MoveOut is { } moveOut ? DealerSaleRow.DateText(moveOut) : string.Empty;
    }

    public Guid Id { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string dealerCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string moveInText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string moveOutText;

    /// <summary>The tenancy as one line: "RF 2020-02-01 to 2021-03-31", or the prefix and since-when while still there.</summary>
    public string Summary => string.IsNullOrWhiteSpace(MoveOutText)
        ? $"{DealerCode.Trim().ToUpperInvariant()} since {MoveInText}"
        : $"{DealerCode.Trim().ToUpperInvariant()} {MoveInText} to {MoveOutText}";

    /// <summary>The tenancy typed, or null where the dates are not both dates - a blank move-out opens it.</summary>
    public BoothTenancy? AsTyped(Guid boothId, DateOnly today)
    {
        // An unparseable move-in makes the whole row untyped, so callers must treat null as a row
        // still being edited.
        if (DealerSaleRow.ParseDate(MoveInText, today) is not { } moveIn)
            return null;
        // Only a non-blank move-out is parsed; blank or spaces leave the tenancy open-ended,
        // matching the "since" form of Summary.
        if (!string.IsNullOrWhiteSpace(MoveOutText))
        {
            if (DealerSaleRow.ParseDate(MoveOutText, today) is not { } moveOut)
                return null;
            // The code is stored normalised, while the row keeps what was typed so editing text is
            // not rewritten under the cursor.
            return new BoothTenancy(Id, boothId, Dealer.NormaliseCode(DealerCode), moveIn, moveOut);
        }
        return new BoothTenancy(Id, boothId, Dealer.NormaliseCode(DealerCode), moveIn, null);
    }
}
