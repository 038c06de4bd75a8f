using JalmeTia.Devices.Drawers;

namespace JalmeTia.Devices;

/// <summary>
/// One drawer opening with its reason, and the invoice it belongs to if any.
/// <see cref="OnDemand"/> is the bare open with no reason of its own.
/// </summary>
public sealed record DrawerRequest(string Reason, string? Invoice = null)
{
    /// <summary>The bare open - a station with no reason to record.</summary>
    public static DrawerRequest OnDemand { get; } = new("on demand");
}

/// <summary>
/// The machine's cash drawer.
/// </summary>
public interface ICashDrawer : IDevice
{
    /// <summary>Opens the drawer, naming the reason; null is the bare open
    /// ("on demand").</summary>
    Task<DeviceResult> OpenAsync(DrawerRequest? request = null,
        CancellationToken cancellationToken = default);

    /// <summary>The drawer's status sensor, null when none is wired.</summary>
    string? Sensor => null;

    /// <summary>Reads the drawer's sensor. Never refuses: a device that cannot
    /// report answers an inconclusive reading, not a fault - a sale does not
    /// wait on a drawer.</summary>
    Task<DrawerReading> ReadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(DrawerReading.NotRead);
}
