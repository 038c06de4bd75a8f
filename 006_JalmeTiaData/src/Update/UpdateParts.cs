using JalmeTia.Core.Install;
using JalmeTia.Core.Update;

namespace JalmeTia.Data.Update;

/// <summary>
/// The operating system's half of the update: what decides whether a download is genuine, what
/// starts the installer, where its record of itself is read back from, where the desk's notes are
/// kept, and which processes are running.
/// </summary>
/// <param name="Signatures">Whether the downloaded installer really is what its manifest says it is.</param>
/// <param name="Launcher">Starts the installer.</param>
/// <param name="Outcomes">The record of how the last update run ended.</param>
/// <param name="Program">The path of the running program.</param>
/// <param name="NoteFolder">Where the desk's own notes are kept, or null when there is nothing to keep.</param>
/// <param name="Processes">The running processes, or null where they cannot be read.</param>
public sealed record UpdateParts(
    IInstallerSignature Signatures,
    IUpdateLauncher Launcher,
    IUpdateOutcomeStore Outcomes,
    string Program,
    string? NoteFolder = null,
    IRunningProcesses? Processes = null)
{
    /// <summary>The parts for the computer this runs on.</summary>
    public static UpdateParts ForThisComputer()
    {
        if (!OperatingSystem.IsWindows())
        {
            // No note folder and no process list here, so both stay null and the desk must cope
            // without them.
            return new(new NoAuthenticode(), new NoUpdateLauncher(), new InMemoryUpdateOutcomes(),
                Environment.ProcessPath ?? "JalmeTia.App");
        }

        // Falls back to a bare program name when the process path cannot be read, so Program is
        // never null.
        return new(
            new WindowsAuthenticode(),
            new WindowsUpdateLauncher(),
            new RegistryUpdateOutcomes(),
            Environment.ProcessPath ?? "JalmeTia.App.exe",
            ProgramIdentity.UserFolder(),
            new ThisComputersProcesses());
    }
}
