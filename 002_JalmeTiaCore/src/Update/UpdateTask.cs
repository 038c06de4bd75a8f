using JalmeTia.Core.Install;

namespace JalmeTia.Core.Update;

/// <summary>Everything the two halves of the mechanism agree on before either sees the other's code.</summary>
/// <remarks>
/// The task's name, the helper's name, its switch, and the folders its request is written to
/// are contracts rather than implementation details: the register writes the request and the
/// helper reads it, and neither can read the other's code.
/// </remarks>
public static class UpdateTask
{
    /// <summary>The scheduled task's name.</summary>
    public const string Name = "GALBERIX-Mall-Manager Update";

    /// <summary>The task's access: full control for the system and administrators, read and run for signed-in users.</summary>
    public const string SecurityDescriptor = "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)";

    /// <summary>The task's description as Windows shows it.</summary>
    public const string Description = "Installs a GALBERIX-Mall-Manager update when the register asks, after checking it is a genuine GALBERIX release newer than the one installed. Runs nothing else.";

    /// <summary>The helper's name in the mini PC's own paths.</summary>
    public const string HelperFile = "JalmeTia.Updater.exe";

    /// <summary>The switch that performs an approved update — the one word a task line carries.</summary>
    public const string ApplySwitch = "--apply";

    /// <summary>The folder a request's files are staged in.</summary>
    public const string StagingFolderName = "update";

    /// <summary>Where the mechanism's working files live, beside the data.</summary>
    public const string UpdatesFolderName = "updates";

    /// <summary>The mechanism's working files inside the data — the staging folder beside the request.</summary>
    public static string UpdatesFolder() => Path.Combine(DataHome.Current, UpdatesFolderName);
}
