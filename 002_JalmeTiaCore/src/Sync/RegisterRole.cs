namespace JalmeTia.Core.Sync;

/// <summary>
/// Evidence that a heard heartbeat belongs to a register of another account.
/// </summary>
public sealed record OtherShopSighting(string Customer, string PairingCode, int Station, DateTimeOffset At)
{
    /// <summary>The other register as shown — with its number when known, always with the pairing code.</summary>
    public string Label => Station > 0
        ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Register {Station} of another account, pairing code {PairingCode}")
        : $"a register of another account, pairing code {PairingCode}";
}

/// <summary>This register's place in the main-register election.</summary>
/// <param name="Main">The register number a live claim is heard from, or <see langword="null"/> when no live claim has been heard.</param>
/// <param name="MainLastHeard">When that claim was last heard.</param>
/// <param name="TakesOverAt">When this register takes the lead itself if it still hears no live claim.</param>
public sealed record RegisterRole(int ThisRegister, int? Main, DateTimeOffset? MainLastHeard, DateTimeOffset? TakesOverAt, long Term = 0)
{
    /// <summary>Whether this register is the shop's only register, so it runs the automatic jobs.</summary>
    public bool OnlyRegister { get; init; }

    /// <summary>
    /// A standby register whose Main names some other register is not the main register. A role
    /// built with Main equal to ThisRegister is, whatever else it holds.
    /// </summary>
    public bool IsMain => Main == ThisRegister;

    /// <summary>The full description for the register's own screens.</summary>
    public string Describe()
        => IsMain && OnlyRegister
            ? "This is the shop's only register: it runs the automatic jobs."
            : IsMain
                ? "This register is the main register: it runs the automatic jobs."
                : Main is not { } main
                    ? "Standby: no register is the main register yet" + (TakesOverAt is { } at ? $"; this register takes the lead at {Time(at)} unless another one is heard claiming it." : ".")
                    : $"Standby: Register {main} is the main register (last heard {Time(MainLastHeard!.Value)}).";

    /// <summary>The compact form for a table cell.</summary>
    public string Brief()
        => IsMain && OnlyRegister
            ? "Only register"
            : IsMain
                ? "Main register"
                : Main is not { } main
                    ? "Standby - no main register yet" + (TakesOverAt is { } at ? $"; this register takes the lead at {Time(at)} unless another claims it" : string.Empty)
                    : $"Standby - Register {main} is the main register, last heard {Time(MainLastHeard!.Value)}";

    /// <summary>
    /// Hour and minute with AM or PM, in the time's own offset.
    /// </summary>
    public static string Time(DateTimeOffset at)
    {
        // The hour comes from the value's own offset, and no conversion to local time is made. The
        // format "h" gives a 12-hour clock without a leading zero, so 13:05 shows as "1:05 PM" and
        // 00:30 as "12:30 AM".
        return at.ToString("h:mm", System.Globalization.CultureInfo.InvariantCulture)
            + (at.Hour < 12 ? " AM" : " PM");
    }
}
