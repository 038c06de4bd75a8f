namespace JalmeTia.Devices.Clock;

/// <summary>
/// What the machine says about Windows Time, as read, with nothing decided yet
/// (<see cref="WindowsClockSyncCheck.Evaluate"/> decides).
/// </summary>
/// <param name="ServiceInstalled">Whether the W32Time service is on this computer.</param>
/// <param name="StartType">The service's Start value (4 is disabled); null when it could not be read.</param>
/// <param name="SyncType">Its Parameters\Type, e.g. NTP, NT5DS or NoSync; null when not set.</param>
/// <param name="Status">What <c>w32tm /query /status</c> printed; null when it could not be run.</param>
/// <param name="LastSyncEvent">The newest Time-Service sync event from the System log, as XML; null when there is none.</param>
public sealed record WindowsTimeFacts(
    bool ServiceInstalled,
    int? StartType,
    string? SyncType,
    string? Status,
    string? LastSyncEvent);
