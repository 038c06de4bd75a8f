namespace JalmeTia.Core.Issues;

/// <summary>What a device is reporting about itself, in terms the terminal can show. No SDK does
/// this - the monitor maps each one's own notion of health into this, so page code holds no
/// enum per brand.</summary>
public sealed record DeviceSnapshot(string Name, string State, string Message, string? Detail = null);
