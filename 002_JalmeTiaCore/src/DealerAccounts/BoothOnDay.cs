/*
 * Describes one booth on one day as a state plus up to three tenancies: the current renter, the
 * last to move out, and the next booked. The members turn these into dates and text. Days are
 * formatted by BoothTenancy.Day and dealer codes become names through a function the caller passes
 * in. A rented state is taken to have a renter.
 */
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>A booth's tenancy on a day.</summary>
public sealed record BoothOnDay(Booth Booth, BoothState State, BoothTenancy? Renter, BoothTenancy? Last, BoothTenancy? Next)
{
    /// <summary>When the booth's current situation began - when the renter moved in, or when the free spell began.</summary>
    public DateOnly? Since => State switch
    {
        BoothState.Rented => Renter!.MoveIn,
        BoothState.Free when Last?.MoveOut is { } gone => gone.AddDays(1),
        _ => null,
    };

    public string? DealerCode => Renter?.DealerCode;

    /// <summary>"Rented - moving out 31 March", "Free - booked from 4 July", and so on.</summary>
    public string StatusText => State switch
    {
        BoothState.Rented when Renter!.MoveOut is { } moveOut => $"Rented - moving out {BoothTenancy.Day(moveOut)}",
        BoothState.Rented => "Rented",
        BoothState.Free when Next is not null => $"Free - booked from {BoothTenancy.Day(Next.MoveIn)}",
        BoothState.Free => "Free",
        _ => "Closed",
    };

    public string LastText(Func<string?, string> dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        // Only a booth that is not rented, with a recorded move-out, shows its last tenant;
        // otherwise the text is empty.
        return State is not BoothState.Rented && Last?.MoveOut is { } out_
            ? $"Last: {dealer(Last.DealerCode)}, moved out {BoothTenancy.Day(out_)}"
            : string.Empty;
    }

    public string Banner(Func<string?, string> dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);

        // Carries its own leading space and is appended in every case, so a booking shows even on
        // a rented or closed booth.
        var ahead = Next is null ? string.Empty : $" {dealer(Next.DealerCode)} moves in {BoothTenancy.Day(Next.MoveIn)}.";
        // Null when there is no move-out; the closed case upper-cases its first letter to start a
        // sentence.
        var behind = Last?.MoveOut is not { } gone ? null : $"last: {dealer(Last.DealerCode)}, moved out {BoothTenancy.Day(gone)}";

        // A move-out date is the renter's last day, so moving out 31 March reads free from 1
        // April. The free case uses Since, also the day after the last move-out.
        return State switch
        {
            BoothState.Rented when Renter!.MoveOut is { } moveOut =>
                $"Rented to {dealer(Renter.DealerCode)} since {BoothTenancy.Day(Renter.MoveIn)} - moving out {BoothTenancy.Day(moveOut)} (their last day); free from {BoothTenancy.Day(moveOut.AddDays(1))}." + ahead,
            BoothState.Rented => $"Rented to {dealer(Renter!.DealerCode)} since {BoothTenancy.Day(Renter.MoveIn)}." + ahead,
            BoothState.Free when behind is not null => $"Free since {BoothTenancy.Day(Since!.Value)} - {behind}." + ahead,
            BoothState.Free => "Free - never rented." + ahead,
            _ => "Closed - not rented out." + (behind is null ? string.Empty : $" {char.ToUpperInvariant(behind[0])}{behind[1..]}."),
        };
    }
}
