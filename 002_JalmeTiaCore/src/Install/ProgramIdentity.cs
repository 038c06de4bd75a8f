namespace JalmeTia.Core.Install;

/// <summary>
/// The program's published names, kept in one place: the id, the file
/// names, the machine key, the mutex prefix and the folders.
/// </summary>
public static class ProgramIdentity
{
    /// <summary>The program's id.</summary>
    public const string Id = "JalmeTia";

    /// <summary>The register's launcher file.</summary>
    public const string AppExe = "JalmeTia.App.exe";

    /// <summary>The updater's file.</summary>
    public const string UpdaterExe = "JalmeTia.Updater.exe";

    /// <summary>The machine-wide registry key.</summary>
    public const string MachineKey = @"SOFTWARE\JalmeTia";

    /// <summary>What the names of the program's global mutexes begin with.</summary>
    public const string MutexPrefix = @"Global\JalmeTia-";

    /// <summary>The name of the per-user folder.</summary>
    public const string UserFolderName = "JalmeTia";

    /// <summary>
    /// The per-user folder under the local application data.
    /// </summary>
    public static string UserFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalmeTia");

    /// <summary>
    /// The program's folder under the user's documents.
    /// </summary>
    public static string DocumentsFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "JalnoVio");
}
