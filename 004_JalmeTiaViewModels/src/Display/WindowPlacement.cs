using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalmeTia.ViewModels.Display;

/// <summary>An axis-aligned pixel rectangle in virtual-screen coordinates.</summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    [JsonIgnore]
    public int Right => Left + Width;

    [JsonIgnore]
    public int Bottom => Top + Height;

    /// <summary>The shared region; empty (<c>Area == 0</c>) when they only touch.</summary>
    public PixelRect Intersect(PixelRect other)
    {
        var l = Math.Max(Left, other.Left);
        var t = Math.Max(Top, other.Top);
        var r = Math.Min(Right, other.Right);
        var b = Math.Min(Bottom, other.Bottom);
        // Touching edges give r == l or b == t and fall through to the default, so callers can
        // test Area == 0.
        return r > l && b > t ? new PixelRect(l, t, r - l, b - t) : default;
    }

    // Long on purpose: Width × Height can be more than an int can hold.
    [JsonIgnore]
    public long Area => (long)Width * Height;
}

/// <summary>A monitor in the same coordinate space the restored window is handed back in.</summary>
public sealed record MonitorArea(PixelRect Bounds, PixelRect WorkArea, bool IsPrimary);

/// <summary>
/// Where the window was last left: its normal bounds and whether it was maximized.
/// </summary>
public sealed record WindowPlacement(PixelRect Normal, bool Maximized)
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>Null for anything that is not a placement at all.</summary>
    public static WindowPlacement? Deserialize(string json)
    {
        try { return JsonSerializer.Deserialize<WindowPlacement>(json, Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Placement rules, kept apart from the platform code so they can be unit-tested without a UI thread.
/// </summary>
public static class WindowPlacementRules
{
    /// <summary>The strip across the top that carries the window's caption and close button.</summary>
    public const int TitleStrip = 32;

    /// <summary>Enough caption strip stays on screen to grab and close.</summary>
    public const int MinVisibleWidth = 120;

    /// <summary>Sane desktops are well inside this.</summary>
    public const int MaxSide = 32767;

    public static bool IsReachable(PixelRect window, MonitorArea monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        // A window shorter than the strip counts in full.
        var strip = new PixelRect(window.Left, window.Top, window.Width, Math.Min(TitleStrip, window.Height));
        var seen = strip.Intersect(monitor.WorkArea);
        // Width, not the whole strip: a window wider than MinVisibleWidth must still
        // qualify for a monitor it does not cross end to end.
        return seen.Height == strip.Height && seen.Width >= Math.Min(MinVisibleWidth, window.Width);
    }

    /// <summary>
    /// Resizes and moves <paramref name="saved"/> onto a monitor that exists now, or
    /// returns <c>null</c> so the caller can lay out its default.
    /// </summary>
    public static WindowPlacement? Restore(
        WindowPlacement? saved, IReadOnlyList<MonitorArea> monitors, int minWidth, int minHeight)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (saved is null || monitors.Count == 0) return null;

        var n = saved.Normal;
        // Anything outside ±MaxSide is rejected before clamping, and the long casts keep Math.Abs
        // off int.MinValue.
        if (n.Width <= 0 || n.Height <= 0 || n.Width > MaxSide || n.Height > MaxSide
            || Math.Abs((long)n.Left) > MaxSide || Math.Abs((long)n.Top) > MaxSide)
            return null;

        // The reachable monitor holding most of the window; the primary as the fallback.
        var target = monitors.Where(m => IsReachable(n, m))
                             .OrderByDescending(m => n.Intersect(m.WorkArea).Area)
                             .FirstOrDefault()
                  ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors[0];
        var work = target.WorkArea;

        // Only past each floor the window cannot shrink below anyway; otherwise a
        // monitor that saved its own smaller size keeps it.
        var w = Math.Clamp(n.Width, Math.Min(minWidth, work.Width), work.Width);
        var h = Math.Clamp(n.Height, Math.Min(minHeight, work.Height), work.Height);
        // w never exceeds the work width, so Right - w is at least Left and the window ends fully
        // inside the work area.
        var left = Math.Clamp(n.Left, work.Left, work.Right - w);
        var top = Math.Clamp(n.Top, work.Top, work.Bottom - h);
        // The maximized flag is kept as saved; only the normal bounds move.
        return new WindowPlacement(new PixelRect(left, top, w, h), saved.Maximized);
    }
}
