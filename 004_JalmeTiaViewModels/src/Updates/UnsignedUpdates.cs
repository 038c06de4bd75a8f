using System;
using System.IO;
using JalmeTia.Core;
using JalmeTia.Core.Update;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Data.Update;

namespace JalmeTia.ViewModels.Updates;

/// <summary>
/// Wires the site update path (docs/updates.md) into an assembled program: its checker and
/// its daily check.
/// </summary>
public static class UnsignedUpdates
{
    /// <summary>
    /// The checker and its daily sweep, or null when updates are off here
    /// (UpdatePolicy.Automatic).
    /// </summary>
    public static (UpdateChecker Checker, IDisposable Sweep)? For(
        string dataFolder, UpdateParts? parts = null, Func<string, string?>? read = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        // Environment variables are the default source; callers can pass their own reader instead.
        read ??= Environment.GetEnvironmentVariable;
        bool developerBuild = BuildFlavour.DeveloperSwitches;
        string? testKey = Core.Update.UpdatePolicy.TestKey(developerBuild, read);
        // No checker or daily sweep is created when the policy turns automatic updates off here.
        if (!Core.Update.UpdatePolicy.Automatic(developerBuild, testKey)) return null;
        (UpdateChecker checker, IDisposable sweep) = UpdateChecker.Unsigned(
            DatabaseServices.SiteAddress(developerBuild, read),
            Core.Update.UpdatePolicy.ReleaseKey(developerBuild, testKey),
            ProgramVersion.Current.Number,
            () => DateTimeOffset.UtcNow,
            Path.Combine(dataFolder, "updates"),
            parts ?? UpdateParts.ForThisComputer());
        return (checker, sweep);
    }
}
