namespace JalmeTia.Devices.Drawers;

/// <summary>
/// A serial line: its connector and its speed and framing; by default <c>9600</c> <c>8N1</c>.
/// </summary>
public sealed record SerialLine(string Port, int Baud = 9600, string Framing = "8N1");
