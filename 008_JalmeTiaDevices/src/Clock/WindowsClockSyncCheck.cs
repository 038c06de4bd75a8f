using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;
using JalmeTia.Core;

namespace JalmeTia.Devices.Clock;

/// <summary>
/// Whether Windows Time is here to keep the clock right. Nothing is installed:
/// when it last did its job is in its own log, and the clock it sets is the one the
/// receipt, the refund window and the reports all read, so that is what is asked.
/// </summary>
public sealed class WindowsClockSyncCheck : IClockSyncCheck
{
    // A little over a week holds off "needs attention" until a sync has really
    // been missed.
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(8);

    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\W32Time";

    private readonly Func<DateTimeOffset> _now;

    public WindowsClockSyncCheck(Func<DateTimeOffset> now) => _now = now;

    public ClockSyncStatus Check()
    {
        if (!OperatingSystem.IsWindows())
            return new ClockSyncStatus(ClockSyncState.Unknown,
                "Not Windows: the clock check asks Windows Time.");

        // Any failure in reading or deciding becomes Unknown with the message, so Check itself
        // never throws.
        try { return Evaluate(Gather(), _now()); }
        catch (Exception ex) { return new ClockSyncStatus(ClockSyncState.Unknown,
                "Could not check Windows Time: " + ex.Message); }
    }

    [SupportedOSPlatform("windows")]
    private static WindowsTimeFacts Gather()
    {
        // A missing service key means W32Time is not installed; that is reported rather than
        // treated as an error.
        using var service = Registry.LocalMachine.OpenSubKey(ServiceKey);
        if (service == null)
            return new WindowsTimeFacts(false, null, null, null, null);

        using var parameters = service.OpenSubKey("Parameters");
        // Start is read as an int and Type as a string; a value of any other registry kind reads
        // as null and is treated as not set.
        return new WindowsTimeFacts(
            ServiceInstalled: true,
            StartType: service.GetValue("Start") as int?,
            SyncType: parameters?.GetValue("Type") as string,
            Status: Run("w32tm.exe", onlyIfSucceeded: false, "/query", "/status"),
            // Time-Service events 35 and 37, latest first.
            LastSyncEvent: Run("wevtutil.exe", onlyIfSucceeded: true,
                "qe", "System",
                "/q:*[System[Provider[@Name='Microsoft-Windows-Time-Service'] and (EventID=35 or EventID=37)]]",
                "/c:1", "/rd:true", "/f:xml"));
    }

    /// <summary>
    /// What the program printed, or null if it could not be run or did not finish.
    /// Output is read while it runs, so a full pipe cannot stop it.
    /// </summary>
    /// <param name="onlyIfSucceeded">
    /// Only when it came back 0; otherwise its text is an error, not the answer.
    /// </param>
    private static string? Run(string program, bool onlyIfSucceeded, params string[] arguments)
    {
        // Taken from the system directory by full path, so a program of the same name elsewhere on
        // PATH is not run.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, program))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in arguments) start.ArgumentList.Add(a);

        using var process = Process.Start(start);
        if (process == null) return null;

        // Both at once: read one and the program can fill the other's pipe and stop.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        // Five seconds at most per program, so a hung query cannot hold up the check.
        if (!process.WaitForExit(TimeSpan.FromSeconds(5)))
        {
            process.Kill();
            return null;
        }
        // Standard error is added after standard output, so a failure message still reaches the
        // status text when success is not required.
        return onlyIfSucceeded && process.ExitCode != 0
            ? null
            : output.Result + error.Result;
    }

    /// <summary>The decision, with nothing read from the machine behind it.</summary>
    public static ClockSyncStatus Evaluate(WindowsTimeFacts facts, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(facts);

        if (!facts.ServiceInstalled)
            return new ClockSyncStatus(ClockSyncState.Off,
                "Windows Time (W32Time) is not on this computer.");
        // A Start value of 4 is what is reported as disabled.
        if (facts.StartType == 4)
            return new ClockSyncStatus(ClockSyncState.Off,
                "The Windows Time service is disabled.");
        if (string.Equals(facts.SyncType?.Trim(), "NoSync", StringComparison.OrdinalIgnoreCase))
            return new ClockSyncStatus(ClockSyncState.Off,
                "Windows Time is set not to synchronise (Type NoSync).");

        var mode = string.IsNullOrWhiteSpace(facts.SyncType)
            ? "to synchronise"
            : "to synchronise (" + facts.SyncType.Trim() + ")";

        // An exit of 0 only means the command ran. A clock that has never been set
        // reads "Source: Local CMOS Clock" and "Last Successful Sync Time: unspecified".
        var status = Fields(facts.Status ?? string.Empty);
        // A missing field leaves its variable null, which the decisions below treat as unknown.
        status.TryGetValue("Source", out var source);
        status.TryGetValue("Last Successful Sync Time", out var lastSynced);
        source = source?.Trim();
        lastSynced = lastSynced?.Trim();

        var onLocalClock = source != null &&
            (source.Contains("Local CMOS Clock", StringComparison.OrdinalIgnoreCase) ||
             source.Contains("Free-running System Clock", StringComparison.OrdinalIgnoreCase));

        // This code in the status text only matters further down, when neither the status nor the
        // log gave a sync time.
        var couldNotSync = facts.Status?.Contains("0x80070426", StringComparison.OrdinalIgnoreCase) ?? false;

        var lastSet = TryParseWhen(lastSynced, out var when) ? when : (DateTimeOffset?)null;
        var fromLog = LastSyncInLog(facts.LastSyncEvent);
        // Max skips nulls, so either source alone is enough. For example, a status time of 3 May
        // with no log event gives 3 May, and with no time from either source the result is null.
        var last = new[] { lastSet, fromLog }.Max();

        if (last != null)
        {
            var since = now - last.Value;
            var at = last.Value.ToLocalTime().ToString("d MMM yyyy h:mm tt", CultureInfo.InvariantCulture);
            // A local clock source is left out of the message, because it is not where the time
            // came from.
            var synced = $"The clock is set automatically{(source == null || onLocalClock ? string.Empty : " from " + source)}; last {at}.";

            // Exactly eight days still counts as Synchronising; the status becomes Stale only
            // past StaleAfter.
            return since <= StaleAfter
                ? new ClockSyncStatus(ClockSyncState.Synchronising, synced, last)
                : new ClockSyncStatus(ClockSyncState.Stale,
                    string.Create(CultureInfo.InvariantCulture, $"Windows Time last set the clock {at}, {(int)since.TotalDays} days ago."),
                    last);
        }

        // A source it has never reached, and a local clock that says so.
        // "Free-running System Clock" reads as the clock running on its own.
        if (onLocalClock && (lastSynced == null || string.Equals(lastSynced, "unspecified", StringComparison.OrdinalIgnoreCase)))
            return new ClockSyncStatus(ClockSyncState.Off,
                "Windows Time is running but has never set the clock (source: " + source + ").");

        // Reached only when the log query succeeded and still gave no parsable sync time.
        if (couldNotSync && facts.LastSyncEvent != null)
            return new ClockSyncStatus(ClockSyncState.Stale,
                "Windows Time is set " + mode + ", but the System log has no record of it setting the clock.");

        return new ClockSyncStatus(ClockSyncState.Unknown, string.IsNullOrWhiteSpace(facts.Status)
            ? "Windows Time is set " + mode + "; its status could not be read."
            : "Windows Time is set " + mode + "; when it last did could not be read.");
    }

    /// <summary>The time in the log's <c>SystemTime</c> attribute.</summary>
    private static DateTimeOffset? LastSyncInLog(string? xml)
    {
        // An attribute, not an element: there is no element of that name.
        var i = xml?.IndexOf("SystemTime='", StringComparison.Ordinal) ?? -1;
        // With no event there is no SystemTime attribute, so the log gives no time.
        if (i < 0) return null;

        var start = i + "SystemTime='".Length;
        var end = xml!.IndexOf('\'', start);
        // An empty value between the quotes is rejected. A time without an offset is read as UTC.
        return end > start && DateTimeOffset.TryParse(xml[start..end],
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? when
            : null;
    }

    /// <summary>
    /// <c>w32tm /query /status</c> as name: value lines. The names are English;
    /// where English is not the display language they change.
    /// </summary>
    private static Dictionary<string, string> Fields(string status)
    {
        var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Windows line ends leave a trailing carriage return, which Trim removes.
        foreach (var line in status.Split('\n'))
        {
            var at = line.IndexOf(':', StringComparison.Ordinal);
            // Only the first colon splits, so a value such as a time keeps its own colons. A line
            // starting with a colon has no name and is skipped. TryAdd keeps the first of any
            // repeated name.
            if (at > 0) groups.TryAdd(line[..at].Trim(), line[(at + 1)..].Trim());
        }
        return groups;
    }

    /// <summary>
    /// w32tm writes the time in the culture Windows is set to: the current culture
    /// first, en-US second, read as local time.
    /// </summary>
    private static bool TryParseWhen(string? text, out DateTimeOffset when)
    {
        foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.GetCultureInfo("en-US") })
        {
            // Null or empty text fails both cultures and returns false.
            if (DateTime.TryParse(text, culture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                when = new DateTimeOffset(parsed);
                return true;
            }
        }
        when = default;
        return false;
    }
}
