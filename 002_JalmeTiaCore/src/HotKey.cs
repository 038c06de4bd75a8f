namespace JalmeTia.Core;

/// <summary>
/// A keyboard gesture such as "Ctrl+Shift+L": its text, its modifier flags and the
/// Windows virtual-key code of its key.
/// </summary>
public sealed record HotKey(string Gesture, int Modifiers, int VirtualKey)
{
    /// <summary>
    /// These are bit flags combined with |. Their values match the Win32 MOD_ALT, MOD_CONTROL,
    /// MOD_SHIFT and MOD_WIN values, so Modifiers can be passed to Windows as it is.
    /// </summary>
    public const int Alt = 1;
    public const int Control = 2;
    public const int Shift = 4;
    public const int Win = 8;

    /// <summary>
    /// These are the keys that the letter, digit and function-key rules in KeyCode do not cover.
    /// Lookup is ordinal, so "enter" or "ESC" are not found.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> NamedKeys =
        new(System.StringComparer.Ordinal)
        {
            ["Add"] = 107,
            ["Subtract"] = 109,
            ["OemPlus"] = 187,
            ["OemMinus"] = 189,
            ["Up"] = 38,
            ["Down"] = 40,
            ["Left"] = 37,
            ["Right"] = 39,
            ["PageUp"] = 33,
            ["PageDown"] = 34,
            ["Home"] = 36,
            ["End"] = 35,
            ["Insert"] = 45,
            ["Delete"] = 46,
            ["Back"] = 8,
            ["Enter"] = 13,
            ["Esc"] = 27,
            ["Tab"] = 9,
            ["Space"] = 32,
        };

    /// <summary>
    /// Add and OemPlus both show as "+", so two different gestures can look the same on screen.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> ScreenNames =
        new(System.StringComparer.Ordinal)
        {
            ["Add"] = "+",
            ["OemPlus"] = "+",
            ["Subtract"] = "-",
            ["OemMinus"] = "-",
            ["PageUp"] = "PgUp",
            ["PageDown"] = "PgDn",
        };

    /// <summary>
    /// Reads a gesture written as modifiers and a key joined by '+', e.g. "Alt+D1".
    /// null when a modifier or the key is not one this knows.
    /// </summary>
    public static HotKey? Parse(string gesture)
    {
        System.ArgumentNullException.ThrowIfNull(gesture);

        // A '+' key cannot be written as '+', because it would split; it is spelled "OemPlus" or
        // "Add". An empty gesture gives one empty key part, so Parse returns null.
        string[] parts = gesture.Split('+');
        int modifiers = 0;

        // Every part except the last is a modifier. A repeated modifier is ORed in again without
        // error.
        foreach (string part in parts[..^1])
        {
            int flag = part switch
            {
                "Alt" => Alt,
                "Ctrl" => Control,
                "Shift" => Shift,
                "Win" => Win,
                _ => 0,
            };

            if (flag == 0)
            {
                return null;
            }

            modifiers |= flag;
        }

        return KeyCode(parts[^1]) is int virtualKey
            ? new HotKey(gesture, modifiers, virtualKey)
            : null;
    }

    private static int? KeyCode(string key)
    {
        // A letter.
        if (key.Length == 1 && key[0] is >= 'A' and <= 'Z')
        {
            // A letter's key code is its uppercase ASCII value, e.g. 'L' is 76. Lowercase letters
            // are not accepted.
            return key[0];
        }

        // A digit on the main keyboard, D0 to D9.
        if (key.Length == 2 && key[0] == 'D' && char.IsAsciiDigit(key[1]))
        {
            // D0 to D9 give 48 to 57, e.g. D1 is 49.
            return 48 + (key[1] - '0');
        }

        // A digit on the number pad, NumPad0 to NumPad9.
        if (key.StartsWith("NumPad", System.StringComparison.Ordinal) && key.Length == 7 && char.IsAsciiDigit(key[6]))
        {
            // NumPad0 to NumPad9 give 96 to 105, e.g. NumPad3 is 99.
            return 96 + (key[6] - '0');
        }

        // F1 to F24.
        if (key.Length is 2 or 3 && key[0] == 'F'
            && int.TryParse(key.AsSpan(1), out int number) && number is >= 1 and <= 24)
        {
            // F1 is 112 and F24 is 135. Because int.TryParse is used, "F01" is also read as F1.
            return 112 + number - 1;
        }

        return NamedKeys.TryGetValue(key, out int code) ? code : null;
    }

    /// <summary>The function key's number, 1 to 24, or 0 when the key is not one.</summary>
    public int FunctionKey => VirtualKey is < 112 or > 135 ? 0 : VirtualKey - 112 + 1;

    /// <summary>The gesture as shown to a person, e.g. "Ctrl-PgUp" or "Alt-1".</summary>
    public string OnScreen
    {
        get
        {
            string[] parts = Gesture.Split('+');
            string key = parts[^1];

            // The "D" and "NumPad" prefixes are dropped, so Ctrl+D1 and Ctrl+NumPad1 both show as
            // "Ctrl-1".
            key = ScreenNames.TryGetValue(key, out string? shown) ? shown
                : key.Length == 2 && key[0] == 'D' && char.IsAsciiDigit(key[1]) ? key[1..]
                : key.StartsWith("NumPad", System.StringComparison.Ordinal) ? key["NumPad".Length..]
                : key;

            string[] shownParts = [.. parts[..^1], key];
            // Modifiers keep the names they were written with. '-' is the joiner so that a shown
            // "+" key stays readable, e.g. "Ctrl-+".
            return string.Join("-", shownParts);
        }
    }
}
