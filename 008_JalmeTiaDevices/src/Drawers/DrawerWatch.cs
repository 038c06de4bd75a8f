using System.Globalization;
using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Printing;
using static JalmeTia.Core.Plugins.PluginOptionType;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// Whether a cash drawer's sensor is answering, and a sale to wait for.
///
/// <para>
/// Everything behind it is optional. A drawer that does not report, or no drawer at all,
/// behaves the same way: <see cref="HoldsNextSale"/> is false and <see cref="Warning"/> is "".
/// </para>
///
/// <para>
/// The loop: <see cref="Opened"/> starts <see cref="WatchAsync"/>. The loop ends when the
/// drawer reads closed twice in a row, or when its sensor stops answering. The next opening
/// starts a new loop. A drawer left open is read at a slower beat
/// (<see cref="PollWhenLeftOpen"/>).
/// </para>
/// </summary>
public sealed class DrawerWatch : IDisposable
{
    /// <summary>Unanswered reads after which the drawer's position is no longer known.</summary>
    public const int GiveUpAfter = 3;

    private readonly ICashDrawer? _drawer;
    private readonly TimeProvider _time;
    private readonly DeviceLog _log;
    private readonly TimeSpan _poll;
    private readonly TimeSpan _pollLeftOpen;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();

    // One loop at a time; completed when none runs.
    private Task _loop = Task.CompletedTask;
    private int _notKnown;
    private bool _disposed;
    private bool _watching;
    private int _openings;
    private bool _shutOnce;

    /// <summary>Time between the reads of a loop watching an open drawer; one second.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

    /// <summary>Time a loop sleeps between reads of a drawer left open; five seconds.</summary>
    public static readonly TimeSpan PollWhenLeftOpen = TimeSpan.FromSeconds(5);

    /// <summary>The option: after how long open the warning says so; 0 is never.</summary>
    public static readonly PluginOptionDescriptor WarnAfterOption = new(
        "open-warn-seconds",
        "Warn when it is left open (seconds)",
        Number,
        "30",
        Help:
            "For a drawer that reports whether it is open: after this long open, the status bar "
            + "says so until it is shut. 0: never.");

    /// <summary>The option: a finished sale stays on screen until the drawer is shut.</summary>
    public static readonly PluginOptionDescriptor WaitForCloseOption = new(
        "wait-for-close",
        "Wait for the drawer to close before the next sale",
        Toggle,
        "false",
        Help:
            "For a drawer that reports whether it is open: a finished sale stays on screen, and "
            + "the next payment does not start, until the drawer is shut. A sensor that does not "
            + "answer never holds a sale.");

    /// <summary>Everything optional.</summary>
    public static DrawerWatch None { get; } = new(null, PluginOptions.Empty);

    /// <summary>What this class reads, for the screen of the printer it belongs to.</summary>
    public static IReadOnlyList<PluginOptionDescriptor> Options { get; } = [WarnAfterOption, WaitForCloseOption];

    /// <summary>
    /// A cash drawer's sensor; <paramref name="options"/> holds the settings of that drawer.
    /// </summary>
    public DrawerWatch(
        ICashDrawer? drawer,
        PluginOptions options,
        TimeProvider? time = null,
        DeviceLog? log = null,
        TimeSpan? pollEvery = null,
        TimeSpan? pollWhenLeftOpen = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        _drawer = drawer;
        _time = time ?? TimeProvider.System;
        _log = log ?? DeviceLog.None;
        _poll = pollEvery ?? PollEvery;
        _pollLeftOpen = pollWhenLeftOpen ?? PollWhenLeftOpen;

        var warn = options.Get(WarnAfterOption);
        // A missing, unparsable, zero or negative value means never; anything above a day is
        // capped at 86,400 seconds, so "90.5" gives 90.5 seconds and "0" gives TimeSpan.Zero.
        WarnAfter = decimal.TryParse(warn, NumberStyles.Number, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? TimeSpan.FromSeconds((double)Math.Min(seconds, 86_400m))
            : TimeSpan.Zero;
        // A drawer that does not report holds no sale.
        WaitForClose = options.GetBool(WaitForCloseOption) && Reports;
    }

    /// <summary>Whether the drawer's sensor answers at all; false for a drawer with no sensor, or none.</summary>
    public bool Reports => _drawer?.Sensor != null;

    /// <summary>A drawer open longer than this is the warning's subject; 0 is never warned.</summary>
    public TimeSpan WarnAfter { get; }

    /// <summary>Whether <see cref="HoldsNextSale"/> can ever be true.</summary>
    public bool WaitForClose { get; }

    /// <summary>The drawer's last position, Unknown until it reports one.</summary>
    public DrawerPosition Position { get; private set; }

    /// <summary>Since when the drawer has been open; null while it is not.</summary>
    public DateTimeOffset? OpenSince { get; private set; }

    /// <summary>The drawer has been open longer than the watch lets it.</summary>
    public bool LeftOpen { get; private set; }

    /// <summary>
    /// <c>true</c> while the next sale must not start: the watch waits for the close, and the
    /// drawer is open.
    /// </summary>
    public bool HoldsNextSale => WaitForClose && Position == DrawerPosition.Open;

    /// <summary>The status bar's line while the drawer is left open; "" the rest of the time.</summary>
    public string Warning
    {
        get
        {
            var since = OpenSince;
            if (!LeftOpen || since is not { } opened)
            {
                return string.Empty;
            }

            // Under two minutes the text counts seconds, so 95 seconds reads "95 seconds"; from
            // two minutes on it counts whole minutes, so 150 seconds reads "2 minutes".
            var elapsed = _time.GetUtcNow() - opened;
            var span = elapsed.TotalMinutes < 2
                ? string.Create(CultureInfo.InvariantCulture, $"{(int)elapsed.TotalSeconds} seconds")
                : string.Create(CultureInfo.InvariantCulture, $"{(int)elapsed.TotalMinutes} minutes");
            return $"Cash drawer open for {span} - close it";
        }
    }

    public void Opened()
    {
        if (!Reports)
        {
            return;
        }

        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Bumping the count lets a reading that began before this opening be told apart in
            // Take, so a stale Closed does not end this opening.
            _openings++;
            _notKnown = 0;
            _shutOnce = false;
            // A second opening while already open keeps the first OpenSince, so the warning's time
            // runs from the first opening.
            if (Position != DrawerPosition.Open)
            {
                Position = DrawerPosition.Open;
                OpenSince = _time.GetUtcNow();
                LeftOpen = false;
            }

            // A loop that is still running watches this opening too; only one loop runs at a time.
            if (!_watching)
            {
                _watching = true;
                _loop = Task.Run(() => WatchAsync(_stop.Token));
            }
        }

        // Published outside the lock so handlers can read the properties without waiting on it.
        Publish(null, changed: true);
    }

    /// <summary>
    /// The running loop, which reads until the drawer closes. Completed when no loop is running.
    /// </summary>
    public Task Watching
    {
        get
        {
            lock (_lock)
            {
                return _loop;
            }
        }
    }

    /// <summary>
    /// Reads whether the drawer is open, now. Nothing when the sensor does not answer or there
    /// is no drawer.
    /// </summary>
    public async Task<DrawerReading> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (_drawer is null || !Reports)
        {
            return DrawerReading.NotRead;
        }

        // Read before the sensor is asked, so an opening during the read makes this reading stale.
        var began = Volatile.Read(ref _openings);
        var reading = await _drawer.ReadAsync(cancellationToken).ConfigureAwait(false);
        var (_, logged, changed) = Take(reading, began, byTheLoop: false);
        Publish(logged, changed);
        return reading;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // The watch with no drawer is shared as None, so disposing it never cancels anything.
            if (_disposed || _drawer is null)
            {
                return;
            }

            _disposed = true;
        }

        // Cancelling ends a loop waiting in Delay or ReadAsync; the finally in WatchAsync then
        // clears an open position.
        _stop.Cancel();
        _stop.Dispose();
    }

    private async Task WatchAsync(CancellationToken stop)
    {
        var over = false;
        try
        {
            while (!over)
            {
                // The wait comes before the read, so the first read is one poll after the opening.
                await Task.Delay(NextPoll(), _time, stop).ConfigureAwait(false);
                var began = Volatile.Read(ref _openings);
                // Only started by Opened or CheckAsync, which return early when Reports is false,
                // so a drawer is present here.
                var reading = await _drawer!.ReadAsync(stop).ConfigureAwait(false);
                var (keepWatching, logged, changed) = Take(reading, began, byTheLoop: true);
                // Take returns false once the position is no longer Open, and then has already
                // cleared _watching under the lock.
                over = !keepWatching;
                Publish(logged, changed);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Disposed: the watch ends with it.
        }
        catch (ObjectDisposedException)
        {
            // The drawer or the watch was disposed while the loop waited.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The sensor cannot be read: the next opening starts a new loop.
            _log.Write("Cash drawer", $"the sensor could not be read ({ex.GetType().Name}: {ex.Message}); not watched until it opens again");
        }
        finally
        {
            // over is true only when Take ended the loop and cleared _watching; any exception or
            // cancellation leaves it false and this block does the clearing.
            if (!over)
            {
                // Without this a sensor that dies ends the loop with Position still Open, so WaitForClose holds the next sale forever.
                var wasOpen = false;
                lock (_lock)
                {
                    _watching = false;
                    wasOpen = Position == DrawerPosition.Open;
                    if (wasOpen)
                    {
                        Position = DrawerPosition.Unknown;
                        OpenSince = null;
                        LeftOpen = false;
                    }
                }

                Publish(null, wasOpen);
            }
        }
    }

    private TimeSpan NextPoll()
    {
        lock (_lock)
        {
            // The slower beat stops once a closing is pending, so the confirming read comes one
            // normal poll later.
            return LeftOpen && !_shutOnce ? _pollLeftOpen : _poll;
        }
    }

    /// <summary>
    /// What one reading of the drawer means for the watch. An opening that came after the
    /// reading began is not this sensor's answer to an opening it has not seen, so is never
    /// a closing.
    /// </summary>
    private (bool KeepWatching, string? Logged, bool Changed) Take(DrawerReading reading, int began, bool byTheLoop)
    {
        var now = _time.GetUtcNow();
        string? logged = null;
        bool continues;
        lock (_lock)
        {
            var previous = (Position, LeftOpen);
            // A reading that began before the latest opening is dropped unless it says Open, since
            // an Open answer is true either way.
            DrawerPosition? said = began == _openings || reading.Position is DrawerPosition.Open
                ? reading.Position
                : null;

            switch (said)
            {
                case null:
                    break;

                case DrawerPosition.Open:
                    _notKnown = 0;
                    _shutOnce = false;
                    // OpenSince is kept across repeated Open readings so the time left open keeps
                    // growing.
                    if (Position != DrawerPosition.Open || OpenSince is null)
                    {
                        OpenSince = now;
                    }

                    Position = DrawerPosition.Open;
                    // With WarnAfter zero the drawer is never left open, whatever the time.
                    LeftOpen = WarnAfter > TimeSpan.Zero && now - OpenSince >= WarnAfter;
                    if (LeftOpen && !previous.LeftOpen)
                    {
                        logged = $"left open ({reading.Detail})";
                    }

                    break;

                case DrawerPosition.Closed:
                    // Needs two Closed readings in a row to end an opening; a single one only
                    // marks _shutOnce, and a later Open reading clears it.
                    if (Position == DrawerPosition.Open && !_shutOnce)
                    {
                        // The first closing after an opening is not taken yet; the next reading confirms it.
                        _notKnown = 0;
                        _shutOnce = true;
                        break;
                    }

                    // Also reached for Closed while already Closed or Unknown, which sets Closed
                    // without logging.
                    _notKnown = 0;
                    _shutOnce = false;
                    if (previous.Position == DrawerPosition.Open && OpenSince is { } closed)
                    {
                        logged = string.Create(
                            CultureInfo.InvariantCulture,
                            $"shut after {(now - closed).TotalSeconds:0} seconds");
                    }

                    Position = DrawerPosition.Closed;
                    OpenSince = null;
                    LeftOpen = false;
                    break;

                default:
                    // The sensor did not answer.
                    if (++_notKnown >= GiveUpAfter && Position != DrawerPosition.Unknown)
                    {
                        logged = $"sensor not answering ({reading.Detail}); not watched until it opens again";
                        Position = DrawerPosition.Unknown;
                        OpenSince = null;
                        LeftOpen = false;
                    }

                    break;
            }

            // CheckAsync only starts a loop for an open drawer that none watches.
            if (!byTheLoop && Position is DrawerPosition.Open && !_watching && !_disposed)
            {
                _watching = true;
                _loop = Task.Run(() => WatchAsync(_stop.Token));
            }

            // Only the loop continues or stops here.
            continues = byTheLoop && Position is DrawerPosition.Open;
            if (byTheLoop && !continues)
            {
                _watching = false;
            }

            // While left open every reading publishes, so the warning's elapsed time is refreshed
            // on screen.
            var publish = previous != (Position, LeftOpen) || LeftOpen;
            return (continues, logged, publish);
        }
    }

    /// <summary>
    /// Logs the line, if any, and raises <see cref="Changed"/> when something changed; a
    /// failing handler does not stop the others.
    /// </summary>
    private void Publish(string? logged, bool changed)
    {
        if (logged is not null)
        {
            _log.Write("Cash drawer", logged);
        }

        if (!changed || Changed is not { } handlers)
        {
            return;
        }

        // Each handler is called on its own so one that throws does not keep the rest from hearing
        // the change.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
#pragma warning disable CA1031 // One handler may throw; it does not stop the others.
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.Write("Cash drawer", $"a screen's handler of the drawer's change failed ({ex.GetType().Name}: {ex.Message})");
            }
#pragma warning restore CA1031
        }
    }

    /// <summary>Fires whenever <see cref="Warning"/> or <see cref="HoldsNextSale"/> does, with no arguments.</summary>
    public event EventHandler? Changed;
}
