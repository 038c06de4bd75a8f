using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// One key a screen offers: the key that presses it (<see cref="Gesture"/>, in the
/// "Ctrl+Shift+C" form), what the rail says, what it runs, and the help a cashier reads for it.
/// </summary>
/// <param name="Gesture">The key and its modifiers, as "Alt+S", "F9" or "NumPad1".</param>
/// <param name="Label">What the rail and the help call it; empty for a blank slot.</param>
/// <param name="Command">What the key runs; whether it may run now is what the rail greys.</param>
/// <param name="Tone">The colour the rail gives the button.</param>
/// <param name="ShowOnRail">False for a key that works from the keyboard but has no button.</param>
/// <param name="KeyLabel">How the key is written for a person ("Ctrl-+"); by default the gesture as
/// <see cref="HotKey.OnScreen"/> shows it.</param>
public sealed record RailAction(string Gesture, string Label, IRelayCommand Command,
    RailTone Tone = RailTone.Normal, bool ShowOnRail = true, string? KeyLabel = null)
{
    /// <summary>How the key is written for a person: "Alt-S" for Alt+S, "1" for D1.</summary>
    public string KeyLabel { get; init; } = KeyLabel ?? HotKey.Parse(Gesture)?.OnScreen ?? Gesture.Replace('+', '-');

    /// <summary>What the key does, for the help screen.</summary>
    public string Help { get; init; } = string.Empty;

    /// <summary>An empty slot on the rail: the key holds its place, and pressing it does nothing.</summary>
    public static RailAction Blank(string gesture) => new(gesture, string.Empty, Nothing);

    /// <summary>The command of a blank key: it takes the key press so nothing else does.</summary>
    private static readonly IRelayCommand Nothing = new RelayCommand(static () => { });
}
