namespace JalmeTia.ViewModels.Sync;

using System;
using System.Threading;
using JalmeTia.Sync;

/// <summary>
/// Tells the screens that the link to the other registers changed: another register found or lost,
/// a refusal given or lifted, or their records arrived. The link says so on its own threads; the
/// screens are told on theirs.
/// </summary>
public sealed class LinkWatch
{
    /// <summary>
    /// Captured at construction, so the watch must be built on the screen's thread to post back to it.
    /// </summary>
    private readonly SynchronizationContext? _screen = SynchronizationContext.Current;

    public LinkWatch(NetworkSyncLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        link.Changed += (_, _) => OnScreen();
    }

    /// <summary>Fires on the screen's thread each time the link changed.</summary>
    public event EventHandler? Changed;

    private void OnScreen()
    {
        // Raised at once when there is no captured context (as in a test) or when already on the
        // screen's thread; otherwise posted.
        if (_screen is null || SynchronizationContext.Current == _screen) Changed?.Invoke(this, EventArgs.Empty);
        else _screen.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
    }
}
