namespace JalmeTia.Devices.Drawers;

/// <summary>
/// Raised when an instruction cannot be carried out.
/// </summary>
public sealed class DrawerPortException(string message, Exception? inner = null) : Exception(message, inner);
