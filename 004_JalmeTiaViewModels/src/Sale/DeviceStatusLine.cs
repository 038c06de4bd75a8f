using JalmeTia.Devices;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// A device's line on the status bar: its name and what it last reported, the tone that
/// colours it, and its mark.
/// </summary>
public static class DeviceStatusLine
{
    /// <summary>"Card terminal: ready" - the device's own words where it gave some.</summary>
    public static string Text(string label, IDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return label + ": " + (device.Status.Message is { Length: > 0 } said ? said : device.Status.State switch
        {
            DeviceState.Ready => "ready",
            DeviceState.Offline => "offline",
            DeviceState.NotConfigured => "not set up",
            _ => "not working",
        });
    }

    /// <summary>Good while ready, neutral while none is set up, a problem otherwise.</summary>
    public static StatusTone Tone(IDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return device.Status.State switch
        {
            DeviceState.Ready => StatusTone.Good,
            DeviceState.NotConfigured => StatusTone.Neutral,
            _ => StatusTone.Problem,
        };
    }

    /// <summary>The mark for a tone, as the rest of the status bar draws it.</summary>
    public static string Symbol(StatusTone tone) =>
        SaleViewModel.StatusSymbol(tone == StatusTone.Good, tone == StatusTone.Neutral);
}
