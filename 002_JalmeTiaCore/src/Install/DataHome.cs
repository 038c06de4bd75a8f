using System.Runtime.Versioning;

namespace JalmeTia.Core.Install;

/// <summary>
/// Where the register's data lives. Every program gives this one answer to
/// where it is.
/// </summary>
public static class DataHome
{
    /// <summary>The registered home both programs read from; the installer writes it.</summary>
    public const string DataDirValue = "DataDir";

    /// <summary>The home's folder on any computer, used when nothing registered
    /// replaces it.</summary>
    public static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "JalnoVio");

    /// <summary>
    /// The resolved folder. It is read once and stays the same from then on,
    /// so the data stays in one folder for the whole run.
    /// </summary>
    public static string Current => Resolved.Value;
    /// <summary>
    /// Lazy makes every caller in a run see the same folder, even if the registry changes later.
    /// </summary>
    private static readonly Lazy<string> Resolved = new(
        () => OperatingSystem.IsWindows() ? ResolveOnWindows() : DefaultFolder());

    /// <summary>
    /// The registered home when it is a full path naming a folder that is
    /// there. Anything else (empty, relative, missing) falls back to
    /// <paramref name="defaultFolder"/>.
    /// </summary>
    public static string Resolve(
        IInstallRecord record, string defaultFolder, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(exists);
        var registered = record.Read(DataDirValue);
        // The current key takes precedence; the legacy key is read only when the current value is
        // empty or absent.
        var configured = registered is { Length: > 0 }
            ? registered
            : record.ReadLegacy(DataDirValue);
        // The exists check stops a stale entry from sending the program to a folder that is gone.
        return configured is { Length: > 0 }
            && Path.IsPathFullyQualified(configured)
            && exists(configured)
                ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured))
                : defaultFolder;
    }

    [SupportedOSPlatform("windows")]
    private static string ResolveOnWindows() => Resolve(
        new RegistryInstallRecord(), DefaultFolder(), Directory.Exists);
}
