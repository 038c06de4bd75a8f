using System.Globalization;

namespace JalmeTia.Devices.Drawers;

/// <summary>The bytes that open a drawer, and the dialog's hex text.</summary>
public static class DrawerKick
{
    /// <summary>The usual ESC/POS kick: ESC p on pin 2, 50 ms on, 500 ms off.</summary>
    public const string ClassicHex = "1B 70 00 19 FA";

    /// <summary>
    /// Builds one kick per pin, or two back to back for Both; any pin value other than Pin5 or Both
    /// drives pin 2 (m = 0).
    /// </summary>
    public static byte[] Bytes(KickCommand command, DrawerPin pin, int onMs, int offMs)
    {
        // DLE DC4 takes its pulse in 100 ms units clamped to 1..8, so 250 ms gives 3 and 20 ms
        // still gives 1.
        IEnumerable<byte> One(byte m) => command == KickCommand.DleDc4
            ? new byte[] { 0x10, 0x14, 1, m, (byte)Math.Clamp((int)Math.Round(onMs / 100d, MidpointRounding.AwayFromZero), 1, 8) }
            : new byte[] { 0x1B, 0x70, m, Steps(onMs), Math.Max(Steps(offMs), Steps(onMs)) };
        return pin switch
        {
            DrawerPin.Pin5 => One(1).ToArray(),
            DrawerPin.Both => One(0).Concat(One(1)).ToArray(),
            _ => One(0).ToArray()
        };
    }

    public static string Hex(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return string.Join(' ', bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
    }

    /// <summary>Null when the text is not hexadecimal bytes.</summary>
    public static byte[]? ParseHex(string? text)
    {
        // Spaces, commas and dashes all separate bytes, so "1B,70-00" and "1B 70 00" parse alike.
        var tokens = (text ?? string.Empty).Split(new[] { ' ', ',', '-' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<byte>();
        foreach (var part in tokens)
        {
            // Each token may carry its own 0x prefix, in either case.
            var token = part.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? part[2..] : part;
            // Only one or two digits per token: "1B70" is rejected rather than read as two bytes.
            if (token.Length is < 1 or > 2 || !byte.TryParse(token, NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out var b))
            {
                return null;
            }
            result.Add(b);
        }
        // Empty or blank text gives null, the same as bad text, so a caller never gets an empty
        // command.
        return result.Count == 0 ? null : result.ToArray();
    }

    //ESC/POS counts the two half-time fields in 2 ms steps: one is 2 ms, twenty-five is 50 ms.
    private static byte Steps(int ms) => (byte)Math.Clamp((int)Math.Round(ms / 2d, MidpointRounding.AwayFromZero), 1, 255);
}
