using System.Runtime.Versioning;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Install;
using JalmeTia.Core.Security;
using JalmeTia.Core.Update;
using JalmeTia.Data;
using JalmeTia.Data.Install;

namespace JalmeTia.Updater;

/// <summary>The helper that works as SYSTEM, with nobody to ask: it stages the installer the app's policy
/// accepted and starts it (<c>--apply</c>), makes sure the scheduled task is the run-it-silently kind (<c>--task</c>),
/// and puts the data folder where the new release's service account will read it as its own (<c>--move</c>).
/// It says what it did on the console.</summary>
public static class Program
{
    /// <summary>What the helper exits with: 0 done, 1 it was asked and couldn't, 2 it was asked something it doesn't do,
    /// 3 the data folder's move was left where it was, 4 no key could be made here.</summary>
    public static int Main(string[] args)
    {
        // A malformed or unknown command is reported before anything runs and exits with 2.
        var command = UpdaterCommand.Parse(args, BuildFlavour.DeveloperSwitches);
        if (command.Problem is not null) { Console.Error.WriteLine(command.Problem); return 2; }
        // Every verb below needs Windows, so other systems stop here with 2 rather than reaching
        // Windows-only code.
        if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("The update helper runs on Windows only."); return 2; }
        try
        {
            return command.Verb switch
            {
                UpdaterVerb.Apply => Apply(command.ReleaseKey!),
                UpdaterVerb.InstallTask => InstallTask(),
                UpdaterVerb.SettleData => SettleData(),
                UpdaterVerb.RegisterKeys => RegisterKeys(),
                _ => 2,
            };
        }
        catch (Exception stopped) when (stopped is IOException or UnauthorizedAccessException or InvalidOperationException
                                            or System.Runtime.InteropServices.COMException or System.Security.SecurityException)
        {
            Console.Error.WriteLine($"The update helper stopped: {stopped.Message}");
            return 1;
        }
    }

    [SupportedOSPlatform("windows")]
    private static int Apply(string releaseKey)
    {
        var result = new ElevatedUpdate(
            new(UpdateTask.UpdatesFolder(), Path.Combine(AppContext.BaseDirectory, "update"), releaseKey, ProgramVersion.Current.Number),
            new WindowsAuthenticode(),
            new WindowsStagingFolder(),
            new ProcessInstallerLauncher(),
            new RegistryUpdateOutcomes(),
            () => DateTimeOffset.UtcNow).Run();
        Console.WriteLine(result.Said);
        // Exit code 0 means the installer was started, not that it finished.
        return result.Started ? 0 : 1;
    }

    /// <summary>The installer has just restarted the shop as the account it set up; the data folder isn't that
    /// account's yet, because it isn't where the release puts it. Whether the move reached its place decides the
    /// exit code.</summary>
    [SupportedOSPlatform("windows")]
    private static int SettleData()
    {
        var result = new DataFolderMove(
            new RegistryInstallRecord(),
            new PhysicalFolderFiles(WindowsFolderSecurity.ReleaseAsDataFolder, WindowsFolderSecurity.LockDown, WindowsFolderSecurity.HardLinks),
            new JalmeTia.Data.Install.RegisterActivity(),
            new FileErrorLog(AppContext.BaseDirectory, Array.Empty<string>(), () => DateTimeOffset.Now))
            .Run(DataHome.DefaultFolder());
        Console.WriteLine(result.Said);
        // A move that didn't reach its target gives 3, so a caller can tell it apart from a helper
        // that stopped with 1.
        return result.AtTarget ? 0 : 3;
    }

    /// <summary>Makes sure this computer has its spare platform keys, if the TPM will make them. A TPM that can't
    /// make one is reported, not treated as a failure of the helper.</summary>
    [SupportedOSPlatform("windows")]
    private static int RegisterKeys()
    {
        try
        {
            Console.WriteLine(WindowsPlatformKeyProvisioning.EnsureSpares(() => DateTimeOffset.UtcNow));
            return 0;
        }
        catch (System.Security.Cryptography.CryptographicException stopped)
        {
            Console.WriteLine($"No key could be made in this computer's TPM: {stopped.Message.Trim()}");
            return 4;
        }
    }

    [SupportedOSPlatform("windows")]
    private static int InstallTask()
    {
        var updaterPath = Path.Combine(AppContext.BaseDirectory, "JalmeTia.Updater.exe");
        // The task is registered to run this same executable, found beside the running helper.
        UpdateTaskRegistration.Register(updaterPath);
        Console.WriteLine($"registered the scheduled task \"{UpdateTask.Name}\" to run {updaterPath} {UpdateTask.ApplySwitch} as SYSTEM");
        return 0;
    }
}

/// <summary>Starts the installer for real, and stops the one it started when the wait runs out.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    private System.Diagnostics.Process? _started;

    public int Start(string installer, IReadOnlyList<string> arguments, string folder, string temp)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(installer)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        // The installer's TEMP and TMP point at the folder handed in, not the SYSTEM account's own
        // temp folder.
        startInfo.Environment["TEMP"] = temp;
        startInfo.Environment["TMP"] = temp;

        // Process.Start can return null; that is turned into an exception the caller's filter maps
        // to exit code 1.
        _started = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start the installer.");
        return _started.Id;
    }

    public void Stop(int processId)
    {
        var started = _started;
        if (started is null) return;
        // Only the process this launcher started is killed, and only when the id matches; its
        // whole tree goes with it, so child processes the installer spawned don't outlive the
        // wait.
        try { if (started.Id == processId) started.Kill(entireProcessTree: true); }
        catch (Exception stopped) when (stopped is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or AggregateException) { }
    }
}
