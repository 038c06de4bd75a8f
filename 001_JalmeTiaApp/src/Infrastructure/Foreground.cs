using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalmeTia.App.Infrastructure;

/// <summary>Lets the program this one starts come to the front: Windows gives the foreground only
/// to a process the one holding it has allowed.</summary>
public static class Foreground
{
    /// <summary>Allows <paramref name="started"/> to take the foreground; nothing for a process that
    /// did not start.</summary>
    public static void HandTo(Process? started)
    {
        // A refusal only leaves the new window behind this one, so the answer is not read.
        if (started is not null) AllowSetForegroundWindow(started.Id);
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
