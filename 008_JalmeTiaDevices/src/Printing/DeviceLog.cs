namespace JalmeTia.Devices.Printing;

/// <summary>
/// Where the devices say what they did - one line per step, under the device's name - for the
/// Devices page's log. <see cref="None"/> keeps nothing.
/// </summary>
public sealed class DeviceLog
{
    private readonly Action<string, string> _write;

    /// <param name="write">Takes the source ("Cash drawer", "Receipt printer") and the line.</param>
    public DeviceLog(Action<string, string> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        _write = write;
    }

    /// <summary>A log that keeps nothing, for a device built without one.</summary>
    public static DeviceLog None { get; } = new((_, _) => { });

    /// <summary>Writes one line under <paramref name="source"/>.</summary>
    public void Write(string source, string text) => _write(source, text);
}
