namespace JalmeTia.Devices.Drawers;

/// <summary>Whether a drawer is open, and what that was read from.</summary>
public sealed record DrawerReading(DrawerPosition Position, string Detail)
{
    public static DrawerReading NotRead { get; } =
        new(DrawerPosition.Unknown, "this drawer does not report whether it is open");

    public static DrawerReading Unknown(string why) => new(DrawerPosition.Unknown, why);

    /// <summary>
    /// Anything other than Open or Closed, including Unknown, reads "not known".
    /// </summary>
    public string Word => Position switch
    {
        DrawerPosition.Open => "open",
        DrawerPosition.Closed => "closed",
        _ => "not known"
    };
}
