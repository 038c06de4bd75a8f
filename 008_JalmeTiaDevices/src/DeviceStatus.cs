namespace JalmeTia.Devices;

/// <summary>One device's live state plus a human-readable line explaining it.</summary>
public sealed record DeviceStatus(DeviceState State, string? Message = null)
{
    /// <summary>
    /// Any state other than Ready reports false, whatever Message holds.
    /// </summary>
    public bool IsReady => State == DeviceState.Ready;
}
