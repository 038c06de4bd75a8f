namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// Keeps the numeric keypad from typing Windows Alt-code characters into a field.
/// </summary>
/// <remarks>
/// A digit typed on the keypad while Alt is held starts a Windows Alt code, which inserts a
/// composed character when the sequence ends. The keydown that ends such a sequence is
/// swallowed once; Alt coming back up without a keypad digit clears it.
/// </remarks>
public sealed class AltCodeGuard
{
    private bool _composing;

    /// <summary>A key went down - every keydown, every held repeat.</summary>
    /// <param name="altHeld">Alt is down, counting the key that just went down.</param>
    /// <param name="numberPadDigit">The key is NUMPAD0 to NUMPAD9.</param>
    public void KeyDown(bool altHeld, bool numberPadDigit)
    {
        // Alt with a keypad digit starts or continues a sequence; the key is not swallowed here,
        // only the keydown that ends the sequence.
        if (altHeld && numberPadDigit)
        {
            _composing = true;
            return;
        }

        // Alt let go forgets the sequence, but any other key with Alt still held leaves it under
        // way.
        if (!altHeld)
            _composing = false;
    }

    /// <summary>
    /// A keydown ended a sequence: returns whether a Windows composition was under way, so
    /// that keydown should be swallowed, and forgets it.
    /// </summary>
    public bool Swallow()
    {
        // Read and cleared together so one sequence swallows one keydown at most.
        bool undo = _composing;
        _composing = false;
        return undo;
    }
}
