using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using JalmeTia.Core.Install;
using JalmeTia.ViewModels.Display;

namespace JalmeTia.App.Infrastructure;

/// <summary>Puts a window back where it was last left - moved onto a monitor that is there now
/// (<see cref="WindowPlacementRules.Restore"/>) - and keeps where it is left, in the Windows user's
/// own folder. Positions are screen pixels throughout.</summary>
public static class WindowPlacementKeeper
{
    /// <summary>The file the placement is kept in.</summary>
    public static string DefaultPath => Path.Combine(ProgramIdentity.UserFolder(), "window.json");

    public static void Attach(Window window, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        var file = path ?? DefaultPath;
        PixelRect? normal = null;
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            var restored = WindowPlacementRules.Restore(Read(file), Monitors(),
                (int)Math.Ceiling(window.MinWidth), (int)Math.Ceiling(window.MinHeight));
            if (restored is null) return;
            var r = restored.Normal;
            SetWindowPos(handle, IntPtr.Zero, r.Left, r.Top, r.Width, r.Height, NoZOrder | NoActivate);
            if (restored.Maximized) window.WindowState = WindowState.Maximized;
        };
        // Only the normal bounds are kept: a maximized or minimized window keeps the last normal ones.
        void Track(object? sender, EventArgs e)
        {
            if (window.WindowState == WindowState.Normal
                && GetWindowRect(new WindowInteropHelper(window).Handle, out var rect))
                normal = new PixelRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }
        window.LocationChanged += Track;
        window.SizeChanged += (sender, _) => Track(sender, EventArgs.Empty);
        window.Closed += (_, _) =>
        {
            if (normal is not { } kept) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, new WindowPlacement(kept, window.WindowState == WindowState.Maximized).Serialize());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The window opens where Windows puts it next time.
            }
        };
    }

    private static WindowPlacement? Read(string file)
    {
        try { return File.Exists(file) ? WindowPlacement.Deserialize(File.ReadAllText(file)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Every monitor, with its bounds and the work area the taskbar leaves.</summary>
    private static List<MonitorArea> Monitors()
    {
        var found = new List<MonitorArea>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(monitor, ref info))
                found.Add(new MonitorArea(info.Monitor.ToPixels(), info.Work.ToPixels(), (info.Flags & PrimaryMonitor) != 0));
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private const uint NoZOrder = 0x0004, NoActivate = 0x0010, PrimaryMonitor = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;

        public readonly PixelRect ToPixels() => new(Left, Top, Right - Left, Bottom - Top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor, Work;
        public uint Flags;
    }

    private delegate bool MonitorEnum(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnum callback, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
}
