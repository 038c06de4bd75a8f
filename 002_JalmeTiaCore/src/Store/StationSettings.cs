namespace JalmeTia.Core.Store;

/// <summary>
/// This register's own settings, kept on the register itself: its number among the shop's registers and
/// the name it goes by on receipts, reports and the other registers' screens.
/// </summary>
public sealed record StationSettings(int RegisterNumber, string StationName)
{
    /// <summary>Register 1, until the shop is set up.</summary>
    public static StationSettings Default { get; } = new(1, "Register 1");

    /// <summary>Whether the developer options are on at this register.</summary>
    public bool DeveloperOptions { get; init; }
}
