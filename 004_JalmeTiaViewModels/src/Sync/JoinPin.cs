namespace JalmeTia.ViewModels.Sync;

using System;
using JalmeTia.ViewModels.Security;

// The admin PIN typed when this computer is added on another register. Whether it is accepted is decided by the saver it is given to.
public sealed class JoinPin(PinSaver give)
{
    public const string Prompt =
        "The PIN of the admin who will add this computer on the other register. " +
        "They type the same PIN there; this computer checks the other register with it, " +
        "so nobody else can pose as it.";

    public bool Given { get; private set; }

    public void Forget() => Given = false;

    // Null when the PIN was taken; otherwise why it was not.
    public string? Give(ReadOnlySpan<char> pin)
    {
        // An empty PIN is refused here and never reaches the saver.
        if (pin.IsEmpty)
        {
            return "Type the PIN.";
        }

        var why = give(pin);
        // A refused PIN leaves Given as it was, so an earlier accepted PIN stays given until
        // Forget.
        if (why == null)
        {
            Given = true;
        }

        return why;
    }
}
