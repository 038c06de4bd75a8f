using JalmeTia.Core.Site;

namespace JalmeTia.Core.Update;

/// <summary>
/// Every stage a hand-over rests on. The walking order is "None" → "Requested" →
/// ("Checking" → "Refused" / "Installing") → ("Stopped" / "Installed") → "None", held in
/// <see cref="HandOver.After(HandOverStage, HandOverStep)"/>.
/// </summary>
public enum HandOverStage
{
    /// <summary>
    /// HandOver.Read answers None when no outcome is known or its state is not one it knows.
    /// </summary>
    None,
    Requested,
    Checking,
    Refused,
    Installing,
    Stopped,
    Installed,
}

/// <summary>
/// The steps a hand-over can take. A step says what happens, never where the walk puts it:
/// that is <see cref="HandOver.After(HandOverStage, HandOverStep)"/>'s to say.
/// </summary>
public enum HandOverStep
{
    /// <summary>Taking the request over, so it is never started twice.</summary>
    Take,

    /// <summary>The request refused.</summary>
    Refuse,

    /// <summary>The installer running.</summary>
    Start,

    /// <summary>Giving up: a check goes back to its request, an install counts as stopped.</summary>
    GiveUp,

    /// <summary>The installer run ended, in whatever way.</summary>
    Finish,

    /// <summary>The request, or the hand-over it ended in, withdrawn.</summary>
    Withdraw = 6,

    /// <summary>The request, or the hand-over it ended in, forgotten.</summary>
    Forget,
}

public static class HandOver
{
    /// <summary>
    /// How long a request can sit still before it no longer counts as on its way.
    /// </summary>
    public static readonly TimeSpan NeverTakenAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Where the hand-over stands for the install in <paramref name="programFolder"/>, its update
    /// helper's work included.
    /// </summary>
    public static HandOverStage OnThisComputer(UpdateOutcome? outcome, string programFolder,
        IRunningProcesses processes, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programFolder);
        // The install's own staging folder is the "update" folder under its program folder.
        return Read(outcome, Path.Combine(programFolder, "update"), programFolder, processes, now);
    }

    /// <summary>
    /// Where the hand-over stands as the update helper sees it from its own staging folder.
    /// </summary>
    public static HandOverStage ForTheHelper(UpdateOutcome? outcome, string stagingFolder,
        IRunningProcesses processes, DateTimeOffset now) =>
        Read(outcome, stagingFolder, null, processes, now);

    private static HandOverStage Read(UpdateOutcome? outcome, string stagingFolder, string? helperBeside,
        IRunningProcesses processes, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingFolder);

        // An installer at work outranks whatever the outcome says, and a helper at work comes
        // next; only then does the recorded state count.
        if (InstallInFlight.InstallerAtWork(outcome, stagingFolder, processes, now))
        {
            return HandOverStage.Installing;
        }

        // Only OnThisComputer passes a helper folder, so the helper itself never sees Checking.
        if (helperBeside is not null && InstallInFlight.HelperAtWork(helperBeside, processes, now))
        {
            return HandOverStage.Checking;
        }

        return outcome?.State switch
        {
            "refused" => HandOverStage.Refused,
            "started" => HandOverStage.Stopped,
            "installed" => HandOverStage.Installed,
            _ => HandOverStage.None,
        };
    }

    /// <summary>
    /// Where the hand-over of <paramref name="request"/> stands: a helper or an installer at work
    /// wins, and otherwise the outcome counts only when it answers this same request.
    /// </summary>
    public static HandOverStage Of(string? request, UpdateOutcome? outcome, string programFolder,
        IRunningProcesses processes, DateTimeOffset now)
    {
        if (request is null)
        {
            return HandOverStage.None;
        }

        var local = OnThisComputer(outcome, programFolder, processes, now);
        if (local is HandOverStage.Checking or HandOverStage.Installing)
        {
            return local;
        }

        // An outcome for another request, or one that reads as None, leaves this request at
        // Requested.
        return outcome?.Request is var at && string.Equals(at, request, StringComparison.Ordinal)
            && local is not HandOverStage.None
            ? local
            : HandOverStage.Requested;
    }

    /// <summary>
    /// Where <paramref name="stage"/> leads on <paramref name="step"/>.
    /// </summary>
    /// <returns>The next stage, or <see langword="null"/> when the step is no step from there.</returns>
    public static HandOverStage? After(HandOverStage stage, HandOverStep step) =>
        stage switch
        {
            HandOverStage.None when step is HandOverStep.Take => HandOverStage.Requested,
            HandOverStage.Requested when step is HandOverStep.Take => HandOverStage.Checking,

            HandOverStage.Checking when step is HandOverStep.Refuse => HandOverStage.Refused,
            HandOverStage.Checking when step is HandOverStep.Start => HandOverStage.Installing,
            HandOverStage.Checking when step is HandOverStep.GiveUp => HandOverStage.Requested,

            HandOverStage.Installing when step is HandOverStep.Finish => HandOverStage.Installed,
            HandOverStage.Installing when step is HandOverStep.GiveUp => HandOverStage.Stopped,

            HandOverStage.Requested or HandOverStage.Refused or HandOverStage.Stopped or HandOverStage.Installed
                when step is HandOverStep.Withdraw or HandOverStep.Forget => HandOverStage.None,

            _ => null,
        };

    /// <summary>
    /// Moves <paramref name="stage"/> on by <paramref name="step"/>, or leaves it as it was.
    /// </summary>
    /// <returns>Whether the step was one from where the hand-over stood.</returns>
    public static bool TryMove(ref HandOverStage stage, HandOverStep step)
    {
        if (After(stage, step) is not { } next)
        {
            return false;
        }

        stage = next;
        return true;
    }

    /// <summary>
    /// Whether the hand-over is busy checking or installing.
    /// </summary>
    public static bool KeepsARegisterShut(HandOverStage stage) =>
        stage is HandOverStage.Checking or HandOverStage.Installing;

    /// <summary>
    /// Whether the update helper must leave the hand-over alone: an installer is already at work.
    /// </summary>
    public static bool HelperLeavesItAlone(HandOverStage stage) =>
        stage == HandOverStage.Installing;

    /// <summary>
    /// Whether a hand-over is still on its way rather than a stall.
    /// </summary>
    /// <remarks>
    /// Requested is told apart by how long it has been asking; checking and installing always are.
    /// </remarks>
    public static bool OnItsWay(HandOverStage stage, TimeSpan? since) =>
        stage switch
        {
            HandOverStage.Requested => since is { } waited && waited.Duration() <= NeverTakenAfter,
            HandOverStage.Checking or HandOverStage.Installing => true,
            _ => false,
        };

    /// <summary>
    /// What the attempt ended up doing about the version it asked for: updated when the running
    /// version is at least the one asked, otherwise refused or not finished.
    /// </summary>
    /// <remarks>
    /// A build no older than the ask counts, not only its own full run here.
    /// </remarks>
    public static HandOverEnd End(HandOverStage stage, string runs, string asked)
    {
        // A running version equal to or newer than the asked one counts as updated, even if this
        // hand-over was refused.
        if (ReleaseVersion.Compare(runs, asked) >= 0)
        {
            return HandOverEnd.Updated;
        }

        return stage is HandOverStage.Refused ? HandOverEnd.Refused : HandOverEnd.NotFinished;
    }

}
