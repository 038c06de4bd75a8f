using System.Windows.Input;
using JalmeTia.Core;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App.Infrastructure;

/// <summary>Turns a key press into the command of the key a screen offers for it.</summary>
public static class Shortcuts
{
    /// <summary>Runs the command of the first key in <paramref name="keys"/> whose gesture is the key
    /// pressed with exactly the modifiers held and whose command may run now. True when a command ran,
    /// so the caller marks the press handled; when no such key may run, the press is left to others.</summary>
    public static bool Dispatch(KeyEventArgs e, IEnumerable<RailAction> keys)
    {
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(keys);
        // With Alt held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        // WPF's modifier flags carry the same values as HotKey's (Alt 1, Control 2, Shift 4, Windows 8).
        var modifiers = (int)Keyboard.Modifiers;
        var pressed = keys.FirstOrDefault(k => HotKey.Parse(k.Gesture) is { } hot
            && hot.VirtualKey == virtualKey && hot.Modifiers == modifiers && k.Command.CanExecute(null));
        if (pressed is null) return false;
        pressed.Command.Execute(null);
        return true;
    }
}
