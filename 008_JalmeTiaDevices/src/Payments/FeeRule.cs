namespace JalmeTia.Devices.Payments;

/// <summary>How a fee is dealt with (PAY.KIOSK.05).</summary>
public enum FeeRule
{
    /// <summary>No fee.</summary>
    Never,
    /// <summary>Said on the terminal and nowhere else.</summary>
    SaidNotBooked,
    /// <summary>Said on the terminal, and added as a line on the store's receipt.</summary>
    Booked,
}
