using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using JalmeTia.Core;

namespace JalmeTia.Devices.Keyboard;

/// <summary>
/// Asks Windows which of the program's hot keys another program holds: each key is
/// registered for a moment and let go again, and one Windows says is already registered is
/// taken. Nothing is kept registered.
/// </summary>
public sealed class WindowsHotKeyCheck : IHotKeyCheck
{
    /// <summary>Windows' answer when another program holds the key.</summary>
    private const int HotKeyAlreadyRegistered = 1409;

    /// <summary>Holding the key down does not repeat it (MOD_NOREPEAT).</summary>
    private const uint NoRepeat = 0x4000;

    /// <summary>The id the key is held under for the moment it is asked about.</summary>
    private const int AskingId = 0x4A54;

    public TakenKeysResult Check(IReadOnlyList<HotKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (!OperatingSystem.IsWindows())
        {
            return TakenKeysResult.NotChecked("Not Windows: which keys are taken is asked of Windows.");
        }

        var taken = new List<string>();
        foreach (var key in keys)
        {
            var error = TryHold(key);
            if (error == HotKeyAlreadyRegistered)
            {
                taken.Add(key.Gesture);
            }
            else if (error != 0)
            {
                // Any other refusal says nothing about who holds the key, so no answer is given.
                return TakenKeysResult.NotChecked($"Windows could not be asked about {key.OnScreen} (error {error}).");
            }
        }
        return taken.Count == 0 ? TakenKeysResult.NoneTaken : new TakenKeysResult(true, taken);
    }

    /// <summary>0 when the key could be held (and was let go again), else Windows' error.</summary>
    [SupportedOSPlatform("windows")]
    private static int TryHold(HotKey key)
    {
        if (!NativeMethods.RegisterHotKey(IntPtr.Zero, AskingId, (uint)key.Modifiers | NoRepeat, (uint)key.VirtualKey))
        {
            return Marshal.GetLastWin32Error();
        }
        NativeMethods.UnregisterHotKey(IntPtr.Zero, AskingId);
        return 0;
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnregisterHotKey(IntPtr window, int id);
    }
}
