/*
 * Chooses booths from a day's view. All lets every booth through, Free only free ones, and a
 * dealer filter matches the normalised code against either the current renter or the next booked
 * tenant.
 */
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.DealerAccounts;

public sealed record BoothFilter(BoothFilterKind Kind, string? DealerCode = null)
{
    public static BoothFilter All { get; } = new(BoothFilterKind.All);

    public static BoothFilter Free { get; } = new(BoothFilterKind.Free);

    /// <summary>
    /// A null code is normalised as an empty string.
    /// </summary>
    public static BoothFilter ForDealer(string code) => new(BoothFilterKind.Dealer, Dealer.NormaliseCode(code ?? string.Empty));

    /// <summary>A dealer's booth is the one they hold today - or the one they have booked.</summary>
    public bool Matches(BoothOnDay booth)
    {
        ArgumentNullException.ThrowIfNull(booth);

        // All, and any other kind, falls through to true.
        return Kind switch
        {
            BoothFilterKind.Free => booth.State == BoothState.Free,
            BoothFilterKind.Dealer => Dealer.CodeComparer.Equals(booth.Renter?.DealerCode, DealerCode)
                || Dealer.CodeComparer.Equals(booth.Next?.DealerCode, DealerCode),
            _ => true,
        };
    }
}
