using Microsoft.Win32.SafeHandles;

namespace JalmeTia.Core.Update;

/// <summary>How handing over to the installer ended.</summary>
public enum HandOverEnd
{
    /// <summary>
    /// How handing over to the installer ended.
    /// </summary>
    Updated,
    Refused,
    NotFinished
}

/// <summary>What the updater is asked to do.</summary>
public enum UpdaterVerb
{
    /// <summary>
    /// Unknown is the value when the verb given is not recognised.
    /// </summary>
    Unknown,
    Apply,
    InstallTask,
    SettleData,
    RegisterKeys
}

/// <summary>Starts and stops the installer.</summary>
public interface IInstallerLauncher
{
    /// <summary>
    /// Returns the id of the process started, which Stop takes.
    /// </summary>
    int Start(string installer, IReadOnlyList<string> arguments, string folder, string temp);

    void Stop(int processId);
}

/// <summary>The processes running on the machine.</summary>
public interface IRunningProcesses
{
    /// <summary>
    /// Find the process with this id.
    /// </summary>
    RunningProcess Find(int processId);

    /// <summary>
    /// All running processes with this name.
    /// </summary>
    IReadOnlyList<RunningProcess> Named(string name);
}

/// <summary>Readies the folder an installer is put in before it runs.</summary>
public interface IStagingFolder
{
    /// <summary>
    /// Prepare the folder before the installer is put in it.
    /// </summary>
    void Prepare(string path);
}

/// <summary>Where the result of the last update is kept.</summary>
public interface IUpdateOutcomeStore
{
    /// <summary>
    /// Read the outcome of the last update.
    /// </summary>
    UpdateOutcome? Read();

    /// <summary>
    /// Write the outcome of the last update.
    /// </summary>
    void Write(UpdateOutcome outcome);
}

/// <summary>Opens a file plainly, saying why not when it cannot.</summary>
public delegate SafeFileHandle? PlainOpener(string path, out string problem);
