using System.Collections.ObjectModel;

namespace JalmeTia.Core;

/// <summary>
/// The gestures the register's windows answer to, and which of them are worth asking
/// Windows about as global hotkeys to see whether anything else has them.
/// </summary>
public static class RegisterKeys
{
    /// <summary>Every gesture the windows use.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Used { get; } = new ReadOnlyCollection<string>([
        "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
        "Shift+F4", "Shift+F6", "Shift+F7", "Shift+F8",
        "Alt+F1", "Alt+F2", "Alt+F3", "Alt+F4", "Alt+F5", "Alt+F6",
        "Alt+F7", "Alt+F8", "Alt+F9",
        "Alt+A", "Alt+B", "Alt+C", "Alt+D", "Alt+E", "Alt+F", "Alt+G", "Alt+H", "Alt+I",
        "Alt+K", "Alt+L", "Alt+M", "Alt+N", "Alt+O", "Alt+P", "Alt+R", "Alt+S", "Alt+T",
        "Alt+U", "Alt+V", "Alt+W", "Alt+X",
        "Alt+OemPlus", "Alt+Shift+OemPlus", "Alt+Add", "Alt+OemMinus", "Alt+Subtract",
        "Ctrl+C", "Ctrl+D", "Ctrl+E", "Ctrl+F", "Ctrl+G", "Ctrl+I", "Ctrl+J", "Ctrl+L",
        "Ctrl+O", "Ctrl+Q", "Ctrl+R", "Ctrl+T", "Ctrl+V",
        "Ctrl+D0", "Ctrl+NumPad0",
        "Ctrl+Up", "Ctrl+Down", "Ctrl+PageUp", "Ctrl+PageDown", "Ctrl+Enter",
        "Ctrl+OemPlus", "Ctrl+Shift+OemPlus", "Ctrl+Add", "Ctrl+OemMinus", "Ctrl+Subtract",
        "Ctrl+Shift+C", "Ctrl+Shift+L",
        .. Enumerable.Range(1, 3).SelectMany(n => new[] { $"Alt+D{n}", $"Alt+NumPad{n}" }),
        .. Enumerable.Range(1, 3).SelectMany(n => new[] { $"Ctrl+D{n}", $"Ctrl+NumPad{n}" }),
    ]);

    /// <summary>The distinct gestures of <see cref="Used"/> that can be read and are worth probing, in order.</summary>
    public static System.Collections.Generic.IReadOnlyList<HotKey> Probed { get; }
        = new ReadOnlyCollection<HotKey>([.. Used.Distinct()
            .Select(s => HotKey.Parse(s))
            .OfType<HotKey>()
            .Where(WorthProbing)]);

    /// <summary>
    /// Says why a gesture is Windows' own and so is not probed: F12, anything with the
    /// Windows key, Alt+F4, Alt with Tab, Esc or Space, Ctrl+Esc and Ctrl+Alt+Delete.
    /// null for anything that isn't Windows' own.
    /// </summary>
    public static string? Reserved(HotKey key)
    {
        // The numbers below are the virtual-key codes that NamedKeys gives to Tab (9), Esc (27),
        // Space (32) and Delete (46). Because checks use Modifiers flags and not the text,
        // "Ctrl+Alt+Delete" and "Alt+Ctrl+Delete" are treated alike.
        System.ArgumentNullException.ThrowIfNull(key);
        // The first rule that matches names the reason.
        return key.FunctionKey is 12
            ? "F12 is kept by Windows for a debugger"
            : (key.Modifiers & HotKey.Win) != 0
            ? "the Windows key's combinations are Windows' own"
            : (key.Modifiers & HotKey.Alt) != 0 && key.FunctionKey == 4
            ? "Alt-F4 is Windows' own (close the window)"
            : (key.Modifiers & HotKey.Alt) != 0 && (key.VirtualKey is 9 or 27 or 32) // Tab, Esc, Space
            ? key.OnScreen + " is Windows' own"
            : (key.Modifiers & HotKey.Control) != 0 && key.VirtualKey == 27 // Esc
            ? "Ctrl-Esc is Windows' own (the Start menu)"
            : (key.Modifiers & HotKey.Control) != 0 && (key.Modifiers & HotKey.Alt) != 0 && key.VirtualKey == 46 // Delete
            ? "Ctrl-Alt-Delete is Windows' own"
            : null;
    }

    /// <summary>True for a gesture that isn't Windows' own (<see cref="Reserved"/>) and
    /// that carries Ctrl or Alt, or is a function key.</summary>
    public static bool WorthProbing(HotKey key)
    {
        System.ArgumentNullException.ThrowIfNull(key);
        // A function key is probed even with no modifier or with Shift only, e.g. F5 or Shift+F4.
        // A plain letter, Enter or Shift+letter is never probed. F12 is always left out because
        // Reserved names it.
        return Reserved(key) is null && ((key.Modifiers & (HotKey.Control | HotKey.Alt)) != 0 || key.FunctionKey > 0);
    }
}
