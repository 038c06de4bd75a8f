using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>What one check-in came to: the site's answer, whether a licence was taken from it, and what the licence desk said.</summary>
public sealed record LicenceCheckInResult(LicenceCheckInAnswer Answer, bool Taken, string Said);

/// <summary>
/// This register's check-ins with the site, signed with its key: every <see cref="CheckInEvery"/>, sooner after a site
/// that could not answer (<see cref="RetryAfter"/>), at once when the licence desk asks (a peer showed that the licence
/// or seat is gone, an instruction is asked for again), and when a person asks. Whatever the site answers goes to the
/// licence desk, which alone decides what is taken.
/// </summary>
public sealed class LicenceCheckIn
{
    public const string Source = "Licence";

    public static readonly TimeSpan CheckInEvery = TimeSpan.FromHours(12);

    /// <summary>How soon a check-in that got no answer is tried again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);

    /// <summary>How soon after one check-in a person's ask makes another.</summary>
    public static readonly TimeSpan AskedAgainWithin = TimeSpan.FromMinutes(1);

    private readonly SiteClient _site;
    private readonly IRegisterSigner? _signer;
    private readonly LicenceDesk _licence;
    private readonly Func<DateTimeOffset> _now;
    private readonly ActivityLog? _log;
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0);
    private DateTimeOffset? _soon;
    private DateTimeOffset? _lastAsked;

    /// <param name="signer">This register's key; without one nothing is sent.</param>
    public LicenceCheckIn(SiteClient site, IRegisterSigner? signer, LicenceDesk licence, Func<DateTimeOffset> now, ActivityLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(now);
        _site = site;
        _signer = signer;
        _licence = licence;
        _now = now;
        _log = log;
    }

    /// <summary>
    /// Checks in now, for a person who asked: null with <c>Recent</c> set when the last check-in was under
    /// <see cref="AskedAgainWithin"/> ago, null alone when this register makes no calls to the site.
    /// </summary>
    public async Task<(LicenceCheckInResult? Result, bool Recent)> CheckInNowAsync(CancellationToken cancellationToken = default)
    {
        if (_signer is null) return (null, false);
        if (_lastAsked is { } last && _now() - last < AskedAgainWithin && _now() >= last) return (null, true);
        return (await CheckInAsync(cancellationToken).ConfigureAwait(false), false);
    }

    /// <summary>Checks in whenever one is due until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (_signer is null) return;
        _licence.CheckInNeeded += OnNeeded;
        _licence.CheckInWithin += OnWithin;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var wait = Due() - _now();
                if (wait <= TimeSpan.Zero)
                {
                    await CheckInAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }
                await _wake.WaitAsync(wait > CheckInEvery ? CheckInEvery : wait, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            _licence.CheckInNeeded -= OnNeeded;
            _licence.CheckInWithin -= OnWithin;
        }
    }

    /// <summary>When the next check-in is due: one asked for, the one the last check-in set, or one a check-in interval after the last.</summary>
    private DateTimeOffset Due()
    {
        var kept = _licence.CheckIn;
        var due = kept.NextTry ?? (kept.LastTry is { } last ? last + CheckInEvery : _now());
        return _soon is { } soon && soon < due ? soon : due;
    }

    private void OnNeeded(object? sender, EventArgs e) => Soon(TimeSpan.Zero);

    private void OnWithin(object? sender, TimeSpan within) => Soon(within);

    private void Soon(TimeSpan within)
    {
        var at = _now() + within;
        if (_soon is not { } soon || at < soon) _soon = at;
        _wake.Release();
    }

    /// <summary>One check-in, its answer handed to the licence desk, and the next one set.</summary>
    private async Task<LicenceCheckInResult> CheckInAsync(CancellationToken cancellationToken)
    {
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _soon = null;
            _lastAsked = _now();
            var request = new LicenceCheckInRequest(ProgramVersion.Current.Number, _licence.Keys.Sequence, _licence.Licence?.IssuedAt)
            {
                InstructionsSequence = _licence.InstructionsSequence,
            };
            LicenceCheckInAnswer answer;
            try
            {
                answer = await SiteLicence.CheckInAsync(_site, _signer!, request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                answer = new LicenceCheckInAnswer(LicenceCheckInKind.NotReached, "The check-in could not be made: " + ex.Message);
            }
            var next = _now() + (answer.Kind is LicenceCheckInKind.NotReached or LicenceCheckInKind.Unavailable ? RetryAfter : CheckInEvery);
            var (taken, said) = _licence.Accept(answer, next);
            if (!taken && answer.Kind is LicenceCheckInKind.NotReached) _log?.Write(Source, "check-in: " + said, false);
            return new LicenceCheckInResult(answer, taken, said);
        }
        finally
        {
            _one.Release();
        }
    }
}
