/*
 * Runs a keyed job on the main register only, and only after that register has claimed the key,
 * stamped with its station name and the current time. RunOnceAsync checks the key and role,
 * claims, then runs the job, and reports standby, already-claimed, ran or failed as a JobRun
 * instead of throwing. Successes and failures go to the activity log. Duplicates reads claims held
 * more than once for a key, and ReportDuplicates logs each new one once per instance.
 */
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data;

public sealed record JobRun(string Key, JobOutcome Outcome, string Message);

public sealed class AutomaticJobs
{
    public const string Source = "Automatic jobs";

    /// <summary>
    /// Read again on every run, so a change of main register takes effect on the next call.
    /// </summary>
    private readonly Func<RegisterRole> _role;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string> _stationName;
    private readonly ActivityLog _log;

    // one note per duplicate, not per pass
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    public AutomaticJobs(IJobClaimRepository claims, Func<RegisterRole> role, Func<DateTimeOffset> now, Func<string> stationName, ActivityLog log)
    {
        Claims = claims;
        _role = role;
        _now = now;
        _stationName = stationName;
        _log = log;
    }

    public IJobClaimRepository Claims { get; }

    /// <summary>
    /// Throws only for a null job or a bad key; every other result, including a job that throws,
    /// comes back as a JobRun.
    /// </summary>
    public async Task<JobRun> RunOnceAsync(string key, Func<CancellationToken, Task> job, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        var problem = JobClaims.KeyProblem(key);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(key));
        }

        var role = _role();
        if (!role.IsMain)
        {
            // Names the main register when the role knows it, otherwise says none has taken the
            // lead yet.
            return new JobRun(key, JobOutcome.Standby,
                key + (role.Main is { } main
                    ? $": left to Register {main}, the main register."
                    : ": not run - no register is the main register yet; the one that takes the lead runs it."));
        }

        // Claim first, run second. If the run were outermost, the loser would
        // still open the window and download before it found it had lost.
        var claim = Claims.TryClaim(key, _stationName(), _now());
        // A refused claim means the key is held already; the earliest claim by Order is named as
        // the one that did it, and its name is left out if none is found.
        if (claim is null)
        {
            var winner = Claims.All()
                .Where(c => c.Key == key)
                .OrderBy(c => c.Order)
                .Select(c => c.StationName)
                .FirstOrDefault();
            return new JobRun(key, JobOutcome.AlreadyClaimed,
                key + ": done already" + (winner is null ? "" : " by " + winner) + "; not run again.");
        }

        try
        {
            // Cancellation also lands in the catch below, so a cancelled job counts as failed and
            // keeps its claim.
            await job(cancellationToken).ConfigureAwait(false);
            _log.Write(Source, key + ": done.", true);
            return new JobRun(key, JobOutcome.Ran, key + ": done.");
        }
        catch (Exception error)
        {
            // Deliberately no automatic release - see JobClaims.
            var note = key + ": failed after it was claimed (" + error.Message + "). It will not run again by itself - run it by hand.";
            // The claim is not released, so later passes see AlreadyClaimed, not a retry.
            _log.Write(Source, note, false);
            return new JobRun(key, JobOutcome.Failed, note);
        }
    }

    public IReadOnlyList<DuplicateJobClaim> Duplicates() => JobClaims.Duplicates(Claims.All());

    public IReadOnlyList<DuplicateJobClaim> ReportDuplicates()
    {
        var found = Duplicates();
        foreach (var duplicate in found)
        {
            // The count is part of the text, so "k#1" is logged once, but a third claim on k makes
            // "k#2" and is logged again.
            if (_reported.Add(duplicate.Key + "#" + duplicate.Others.Count))
            {
                _log.Write(Source, duplicate.Describe(), false);
            }
        }

        // Returns every duplicate found, not only those newly logged.
        return found;
    }
}
