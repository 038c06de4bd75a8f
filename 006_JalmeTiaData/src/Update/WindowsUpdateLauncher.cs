using System.Diagnostics;
using System.Runtime.Versioning;
using JalmeTia.Core.Update;

namespace JalmeTia.Data.Update;

/// <summary>
/// Starts the update helper through its scheduled task, and a hidden waiter that starts the
/// program again once the running one has closed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateLauncher : IUpdateLauncher
{
    /// <summary>
    /// The waiter is a script file of its own in the temporary folder, named by the request,
    /// with the note on its first line saying why it is there.
    /// </summary>
    public IStartedWaiter RestartWhenDone(string requestId, int processId, string program, string note)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        ArgumentException.ThrowIfNullOrWhiteSpace(program);
        var script = Path.Combine(Path.GetTempPath(), $"JalmeTia-restart-{requestId}.ps1");
        File.WriteAllLines(script,
        [
            "# " + (note ?? string.Empty).ReplaceLineEndings(" "),
            $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue",
            $"Start-Process -FilePath '{program.Replace("'", "''", StringComparison.Ordinal)}'",
            "Remove-Item -LiteralPath $PSCommandPath -ErrorAction SilentlyContinue",
        ]);
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script })
            start.ArgumentList.Add(argument);
        return new Waiter(Process.Start(start) ?? throw new InvalidOperationException("Windows did not start the waiter."));
    }

    /// <summary>Asks Task Scheduler to run the helper's task now.</summary>
    public void StartHelper()
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in new[] { "/Run", "/TN", UpdateTask.Name })
            start.ArgumentList.Add(argument);
        using var run = Process.Start(start) ?? throw new InvalidOperationException("Windows did not start Task Scheduler.");
        run.WaitForExit();
        if (run.ExitCode != 0)
            throw new InvalidOperationException($"Task Scheduler did not start \"{UpdateTask.Name}\" (exit code {run.ExitCode}).");
    }

    private sealed class Waiter(Process process) : IStartedWaiter
    {
        public bool Waiting => !process.HasExited;

        public void Cancel()
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { } // it relaunched the register and ended meanwhile
        }
    }
}
