/*
 * Covers two sides of handing the register over to an installer. HandOver.OnThisComputer reads a
 * stage from the last update outcome and from the processes the fake Processes list reports.
 * ElevatedUpdate.Run is driven against a temp folder with a stub that fails every signature check
 * and throws if asked to stage or launch, so these tests only reach the paths that stop before an
 * installer starts. Each test gets its own temp folder, deleted again in Dispose.
 */
using JalmeTia.Core.Update;

namespace JalmeTia.Tests.Core;

public sealed class HandOverTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    private readonly string _folder = Directory.CreateTempSubdirectory("handover-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Find answers an unknown id with a process that has no path and no start time, and Named
    /// matches on the file name without its extension.
    /// </summary>
    private sealed class Processes(params RunningProcess[] running) : IRunningProcesses
    {
        public RunningProcess Find(int processId) =>
            running.FirstOrDefault(p => p.Id == processId) ?? new RunningProcess(processId, null, null);

        public IReadOnlyList<RunningProcess> Named(string name) =>
            running.Where(p => Path.GetFileNameWithoutExtension(p.Path) == name).ToList();
    }

    /// <summary>
    /// One object fills three roles. Signature checks always fail, Prepare and Start throw, and
    /// Stop does nothing, so a test that reached staging or launch would fail loudly.
    /// </summary>
    private sealed class Refuses : IInstallerSignature, IStagingFolder, IInstallerLauncher
    {
        public SignatureCheck Check(string path) => new(false, null, "not checked here");
        public void Prepare(string path) => throw new InvalidOperationException("not reached");
        public int Start(string installer, IReadOnlyList<string> arguments, string folder, string temp) => throw new InvalidOperationException("not reached");
        public void Stop(int processId) { }
    }

    /// <summary>
    /// An outcome saying an installer was started under the given process id one minute before Now.
    /// </summary>
    private static UpdateOutcome Started(int processId) =>
        new("0123456789abcdef0123456789abcdef", UpdateOutcomes.Started, "2.0.0", "", UpdateOutcomes.Stamp(Now.AddMinutes(-1)), processId, "Setup.exe");

    [Fact]
    public void An_installer_still_running_keeps_the_register_shut_and_one_gone_reads_as_stopped()
    {
        var installer = new RunningProcess(42, Path.Combine(_folder, "update", "Setup.exe"), Now.AddMinutes(-1));
        var helper = new RunningProcess(7, Path.Combine(_folder, UpdateTask.HelperFile), Now.AddMinutes(-2));

        var running = HandOver.OnThisComputer(Started(42), _folder, new Processes(installer), Now);
        // Same id 42 but a path outside the update folder, which the test expects to read as the
        // installer having gone, so Stopped.
        var gone = HandOver.OnThisComputer(Started(42), _folder, new Processes(installer with { Path = "/usr/bin/other" }), Now);
        // No outcome at all, but the helper file is running from the folder, which reads as
        // Checking.
        var checking = HandOver.OnThisComputer(null, _folder, new Processes(helper), Now);

        Assert.Equal(HandOverStage.Installing, running);
        Assert.True(HandOver.KeepsARegisterShut(running));
        Assert.Equal(HandOverStage.Stopped, gone);
        Assert.False(HandOver.KeepsARegisterShut(gone));
        Assert.Equal(HandOverStage.Checking, checking);
    }

    /// <summary>
    /// Runs the elevated update once with the refusing stub in all three roles and an in-memory
    /// outcome store, and returns both the result and what was written down.
    /// </summary>
    private (ElevatedUpdateResult Result, InMemoryUpdateOutcomes Outcomes) Run()
    {
        var updates = Directory.CreateDirectory(Path.Combine(_folder, "updates")).FullName;
        var outcomes = new InMemoryUpdateOutcomes();
        var refuses = new Refuses();
        var result = new ElevatedUpdate(
            new ElevatedUpdateOptions(updates, Path.Combine(_folder, "update"), UpdatePolicy.ReleaseKey(false, null), "1.0.0"),
            refuses, refuses, refuses, outcomes, () => Now, processes: new Processes()).Run();
        return (result, outcomes);
    }

    [Fact]
    public void The_helper_refuses_a_missing_or_unreadable_request_and_writes_the_refusal_down()
    {
        var (missing, missingOutcomes) = Run();
        // An empty JSON object is present but is not a request the register writes, so the second
        // run is refused with a different message than the first.
        File.WriteAllText(Path.Combine(_folder, "updates", UpdateRequest.FileName), "{}");
        var (odd, _) = Run();

        Assert.False(missing.Started);
        Assert.Equal("the update request is not in the updates folder", missing.Said);
        Assert.Equal(UpdateOutcomes.Refused, Assert.Single(missingOutcomes.Written).State);
        Assert.Equal("the update request is not one the register writes", odd.Said);
    }

    [Fact]
    public void A_request_reached_through_a_link_is_refused()
    {
        var elsewhere = Path.Combine(_folder, "elsewhere.json");
        File.WriteAllText(elsewhere, "{}");
        Directory.CreateDirectory(Path.Combine(_folder, "updates"));
        // The request is a symbolic link to a file outside the updates folder, and the run must
        // refuse it for that reason alone.
        File.CreateSymbolicLink(Path.Combine(_folder, "updates", UpdateRequest.FileName), elsewhere);

        var (result, _) = Run();

        Assert.StartsWith("the update request is not a plain file in the updates folder", result.Said);
    }
}
