using System.Windows;
using System.Windows.Input;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App.Infrastructure;

/// <summary>Turns Alt+numpad codes off at the shell's windows: the keys are
/// reported to the guard, and text it says to swallow is marked handled
/// before it reaches any box.</summary>
public static class AltCodes
{
    private static readonly AltCodeGuard Guard = new();

    /// <summary>Hooks every window's preview key and text input, handled ones
    /// too.</summary>
    public static void Block()
    {
        // Handled events are included, so keys and text another handler has already taken still
        // reach the guard.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnKey), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewTextInputEvent,
            new TextCompositionEventHandler(OnText), handledEventsToo: true);
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        // When Alt is held, WPF reports the key as Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // Alt together with Control is the AltGr combination, which is not counted as Alt here.
        var alt = modifiers.HasFlag(ModifierKeys.Alt) && !modifiers.HasFlag(ModifierKeys.Control);
        var digit = key >= Key.NumPad0 && key <= Key.NumPad9;
        Guard.KeyDown(alt, digit);
    }

    private static void OnText(object sender, TextCompositionEventArgs e)
    {
        if (Guard.Swallow()) e.Handled = true;
    }
}
