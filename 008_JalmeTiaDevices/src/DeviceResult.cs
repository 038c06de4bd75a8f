namespace JalmeTia.Devices;

/// <summary>The answer a device gives to asking it to do something.
/// Nothing here throws: a printer with nothing loaded and a drawer
/// with no register behind it come back as <see cref="Failed"/>.</summary>
public sealed record DeviceResult(bool Succeeded, string Message)
{
    /// <summary>
    /// Success is the default, so callers only pass a message when the plain "Done." would not do.
    /// </summary>
    public static DeviceResult Ok(string message = "Done.") => new(true, message);

    public static DeviceResult Failed(string message) => new(false, message);
}
