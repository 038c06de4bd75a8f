namespace JalmeTia.Devices;

/// <summary>
/// The state every peripheral shares. UI and startup code deal in this; the device-specific
/// interfaces add the actual commands.
/// </summary>
public interface IDevice
{
    DeviceKind Kind { get; }

    string DisplayName { get; }

    DeviceStatus Status { get; }

    /// <summary>
    /// Handlers get plain EventArgs, so they must read Status for the new state.
    /// </summary>
    event EventHandler? StatusChanged;

    /// <summary>
    /// True when this device is simulated instead of real hardware. Actual transports leave
    /// this false.
    /// </summary>
    bool IsSimulated => false;
}
