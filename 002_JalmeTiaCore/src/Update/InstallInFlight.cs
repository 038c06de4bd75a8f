using System.Globalization;

namespace JalmeTia.Core.Update;

/// <summary>
/// Whether an installer or an update helper is at work on this computer right now, asked of the
/// running processes rather than of what was written down.
/// </summary>
public static class InstallInFlight
{
    /// <summary>The longest the scheduled task lets the helper run (its "PT10M").</summary>
    public static readonly TimeSpan HelperRunsAtMost = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True when the installer a started outcome names still runs: its process runs the installer
    /// file in <paramref name="stagingFolder"/>, and started no later than the outcome was written,
    /// so a process that took the id over later is not it.
    /// </summary>
    public static bool InstallerAtWork(UpdateOutcome? outcome, string stagingFolder,
        IRunningProcesses processes, DateTimeOffset now)
    {
        if (outcome is not { State: UpdateOutcomes.Started, ProcessId: > 0 } || string.IsNullOrEmpty(outcome.Installer))
        {
            return false;
        }

        var process = processes.Find(outcome.ProcessId);
        if (!FinalPath.Same(process.Path, Path.Combine(stagingFolder, outcome.Installer)))
        {
            return false;
        }

        var written = DateTimeOffset.TryParse(outcome.At, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at : now;
        // The stamp holds whole seconds, so the start is compared to the second after it.
        return process.StartedAt is not { } started || started <= written.AddSeconds(1);
    }

    /// <summary>
    /// True when the update helper beside the program in <paramref name="programFolder"/> runs and
    /// has not outrun the task's own limit.
    /// </summary>
    public static bool HelperAtWork(string programFolder, IRunningProcesses processes, DateTimeOffset now)
    {
        var helper = Path.Combine(programFolder, UpdateTask.HelperFile);
        return processes.Named(Path.GetFileNameWithoutExtension(UpdateTask.HelperFile))
            .Any(p => FinalPath.Same(p.Path, helper)
                      && (p.StartedAt is not { } started || now - started <= HelperRunsAtMost));
    }
}
