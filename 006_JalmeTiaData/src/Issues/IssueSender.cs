using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;

namespace JalmeTia.Data.Issues;

/// <summary>
/// Sends the report queue to the channel it is handed, and keeps doing that
/// for as long as reports wait, oldest first.
///
/// A pass skips every report still waiting out its pause, so a report that
/// keeps failing does not hold back the ones queued behind it. The pause
/// grows with every failed attempt (Backoff), so a site that stays
/// unreachable gets at most one request an hour per report, and the queue
/// drains by itself once the connection is back.
/// </summary>
public sealed class IssueSender
{
	/// The pause after the first failed attempt. Each further failed
	/// attempt doubles it, up to LongestRetry.
	public static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(30);
	public static readonly TimeSpan LongestRetry = TimeSpan.FromHours(1);

	/// <summary>
	/// How long the pause after the given number of failed attempts lasts:
	/// FirstRetry for the first one, then twice as long each time, up to an
	/// hour. Exposed for testing.
	/// </summary>
	public static TimeSpan Backoff(int attempts)
	{
		// Zero or negative counts also get FirstRetry.
		if (attempts <= 1)
			return FirstRetry;
		// The exponent is capped at 20 so the shift cannot overflow a long. For example, 2
		// attempts give 60 s, 3 give 120 s and 7 give 1920 s. From 8 attempts on, the raw value
		// (3840 s) is over an hour, so the result is LongestRetry.
		var power = Math.Min(attempts - 1, 20);
		var wait = TimeSpan.FromTicks(FirstRetry.Ticks << power);
		return wait > LongestRetry ? LongestRetry : wait;
	}

	private readonly IssueQueue _queue;
	private readonly IClock _clock;
	private readonly ActivityLog? _log;

	// How many problems were reported so far. Read and incremented from any
	// thread, so it is atomic rather than covered by _gate; a pass compares
	// it before and after to see whether anything went wrong meanwhile.
	private int _problems;
	private readonly SemaphoreSlim _pass = new(1, 1); // one pass at a time, whatever calls it
	private readonly SemaphoreSlim _wake = new(0);    // released to reach out now
	private readonly Lock _gate = new();              // _held, _reported

	/// <summary>
	/// Each report whose attempt could not be written to the queue, and until
	/// when it waits. Such a report is treated like an unreachable site: it
	/// waits out its pause and is tried again.
	/// </summary>
	private readonly Dictionary<Guid, HeldReport> _held = new();
	private sealed record HeldReport(DateTimeOffset Until, int Tries);

	/// <summary>
	/// Holds the keys Report builds from where, exception type and message. A key found here is not
	/// written again until the set is cleared.
	/// </summary>
	private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

	public IssueSender(IssueQueue queue, IIssueChannel channel, IClock clock, ActivityLog? log = null)
	{
		ArgumentNullException.ThrowIfNull(queue);
		ArgumentNullException.ThrowIfNull(channel);
		ArgumentNullException.ThrowIfNull(clock);
		_queue = queue;
		Channel = channel;
		_clock = clock;
		_log = log;
	}

	/// <summary>
	/// The transport the reports go out by; it can be swapped for another
	/// one without callers knowing the difference.
	/// </summary>
	public IIssueChannel Channel { get; internal set; }
	public IErrorLog? Errors { get; set; }
	/// <summary>
	/// Whether the last attempt got a report through, or null if none has
	/// finished yet. Written from the background pass, read from the main
	/// thread. Changed fires when it changes and after every pass.
	/// </summary>
	public bool? Online { get; private set; }
	/// <summary>
	/// When the last attempt finished and what it said: the "last checked"
	/// of the settings page. Null before any attempt; written from the
	/// background pass, read from the main thread.
	/// </summary>
	public (DateTimeOffset At, string Message)? LastContact { get; private set; }
	/// <summary>
	/// When the last report reached the site; null if none did during this
	/// run. From the same thread as LastContact.
	/// </summary>
	public DateTimeOffset? LastSentAt { get; private set; }
	public event EventHandler? Changed;

	public void NoteContact(bool reached, string message)
	{
		// This raises Changed only when Online flips. PassAsync raises it again after every pass
		// regardless.
		var changed = Online != reached;
		Online = reached;
		LastContact = (_clock.Now, message);
		if (changed)
			Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Tries the reports that are due: those never tried, and those whose
	/// pause is over. A report that cannot be reached waits out a pause and
	/// is tried again with a later pass. Safe to call concurrently: only one
	/// pass runs at a time.
	/// </summary>
	public Task<IssueSendPass> SendDueAsync(CancellationToken cancellationToken = default) =>
		PassAsync(everything: false, cancellationToken);

	/// <summary>
	/// Tries every waiting report, whatever its pause says - the "one try
	/// now" of the send button.
	/// </summary>
	public Task<IssueSendPass> SendAllNowAsync(CancellationToken cancellationToken = default) =>
		PassAsync(everything: true, cancellationToken);

	/// <summary>
	/// When is a pass due next: now for a report never tried, the end of
	/// its pause for one that had trouble, or nothing at all when the
	/// queue is empty.
	/// </summary>
	public DateTimeOffset? NextDue() =>
		_queue.Waiting().Select(q => (DateTimeOffset?)DueAt(q)).Min();

	/// <summary>
	/// When the queued report gets its turn again: the later of the pause
	/// the queue recorded and the pause it is held for (Hold).
	/// </summary>
	private DateTimeOffset DueAt(QueuedIssue queued)
	{
		// _held is changed by passes and read by NextDue from other threads, hence the lock.
		lock (_gate)
			return _held.TryGetValue(queued.Report.Id, out var held) && held.Until > queued.NextAttemptAt
				? held.Until
				: queued.NextAttemptAt;
	}

	/// <summary>
	/// Wakes the background loop to try the queue now instead of when the
	/// next pause is over - what reporting something new does.
	/// </summary>
	public void Kick() => _wake.Release();

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		var troubles = 0;
		while (!cancellationToken.IsCancellationRequested)
		{
			TimeSpan wait;
			try
			{
				await SendDueAsync(cancellationToken);
				// A pass that ran through resets the backoff for failures outside the sends.
				troubles = 0;
				// Sleep until the next report is due, or until kicked.
				wait = NextDue() is { } next ? next - _clock.Now : Timeout.InfiniteTimeSpan;
				// SemaphoreSlim.WaitAsync rejects negative timeouts other than the infinite one,
				// so an overdue report becomes a zero wait.
				if (wait != Timeout.InfiniteTimeSpan && wait < TimeSpan.Zero)
					wait = TimeSpan.Zero;
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				// A pass failed outside the sends themselves (the queue could
				// not be read): say so once and try again after a pause.
				troubles++;
				// This goes through Report, so a queue that stays unreadable is logged once until
				// a pass completes cleanly.
				Report("Sending issue reports",
					"Issue reports could not be sent to Brightline's site; tried again shortly", ex);
				wait = Backoff(troubles);
			}

			try
			{
				// This returns on a Kick, at the timeout, or by cancellation. Each Kick adds one
				// count, so several kicks lead to several immediate passes.
				await _wake.WaitAsync(wait, cancellationToken);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				break;
			}
		}
	}

	private async Task<IssueSendPass> PassAsync(bool everything, CancellationToken cancellationToken)
	{
		// This wait sits before the try, so a cancelled wait never releases a slot it did not
		// take.
		await _pass.WaitAsync(cancellationToken);
		var sent = 0;
		var failed = 0;
		// This snapshot lets the end of the pass tell whether Report was called meanwhile, from
		// any thread.
		var problemsBefore = Volatile.Read(ref _problems);
		try
		{
			// Oldest first. Reports still waiting out their pause are skipped
			// unless every report is to be tried.
			foreach (var queued in _queue.Waiting())
			{
				// With everything set, both the queue's pause and the Hold pause are ignored.
				if (!everything && DueAt(queued) > _clock.Now)
					continue;
				IssueDelivery delivery;
				try
				{
					delivery = await Channel.SendAsync(queued.Report, cancellationToken);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					// Cancellation must escape so RunAsync can stop. Any other failure is treated
					// as a report that did not get through.
					throw;
				}
				catch (Exception ex)
				{
					delivery = IssueDelivery.NotYet(ex.Message);
				}

				// The clock is read after the send, so the pause counts from the end of the
				// attempt.
				var now = _clock.Now;
				try
				{
					if (delivery.Delivered)
					{
						_queue.MarkSent(queued, delivery.RemoteId, now);
						LastSentAt = now;
						sent++;
						// For example, a message "sent - ok" adds " - ok" to the log line. Any
						// other message adds nothing.
						var detail = delivery.Message.StartsWith("sent - ", StringComparison.Ordinal)
							? delivery.Message["sent".Length..] : string.Empty;
						_log?.Write("Issue report", $"sent \"{queued.Report.Title}\" ({queued.Report.Id:D}){detail}", succeeded: true);
					}
					else
					{
						// The first failure stores 1 and waits FirstRetry.
						var attempts = queued.Attempts + 1;
						_queue.Update(queued with
						{
							Attempts = attempts,
							NextAttemptAt = now + Backoff(attempts),
							LastProblem = delivery.Message,
						});
						failed++;
						_log?.Write("Issue report", $"not sent yet, try {attempts}: {delivery.Message} ({queued.Report.Id:D})", succeeded: false);
					}
					// Once the queue took the attempt, any hold is dropped, so its try count
					// starts over next time.
					lock (_gate)
						_held.Remove(queued.Report.Id);
				}
				catch (Exception ex)
				{
					// The database would not take the attempt's writing: the
					// report waits out a pause and is tried again (Hold keeps
					// the queue from coming back before then).
					failed++;
					// The queue record is left as it was, so only the hold's own try count grows
					// its pause.
					Hold(queued, now, ex);
				}

				// And the "last checked" of the settings page, whether the
				// queue's records could be written or not.
				NoteContact(delivery.Delivered, delivery.Message);
			}
		}
		finally
		{
			_pass.Release();
		}

		// The count is read after the pass slot is released, so another pass may already be
		// changing the queue.
		var result = new IssueSendPass(sent, failed, _queue.Waiting().Count);
		Changed?.Invoke(this, EventArgs.Empty);
		lock (_gate)
		{
			// A pass that met nothing new clears what it did report (the same
			// problems get reported again should they come back).
			if (Volatile.Read(ref _problems) == problemsBefore && _held.Count == 0)
				_reported.Clear();
		}
		return result;
	}

	/// <summary>
	/// What to do with a report whose attempt could not be written to the
	/// queue: keep it back until a pause is over and try it again then,
	/// rather than retrying it at once in a hot loop.
	/// </summary>
	private void Hold(QueuedIssue queued, DateTimeOffset now, Exception problem)
	{
		lock (_gate)
		{
			// Tries accumulate across passes for as long as this report's writes keep failing.
			var tries = _held.TryGetValue(queued.Report.Id, out var held) ? held.Tries + 1 : 1;
			_held[queued.Report.Id] = new HeldReport(now + Backoff(tries), tries);
		}
		Report("Sending issue reports", $"The queue of issue reports could not be written (report {queued.Report.Id:D}); it waits and is tried again", problem);
	}

	/// <summary>
	/// Writes a problem to the activity log and the error log, once per
	/// distinct problem until a pass meets nothing new, so a failure that
	/// lasts all night is not written about a thousand times.
	/// </summary>
	private void Report(string where, string plain, Exception problem)
	{
		// The counter goes up even for a repeated problem, so a pass sees that something went
		// wrong even when nothing new is written.
		Interlocked.Increment(ref _problems);
		var isNew = false;
		lock (_gate)
			isNew = _reported.Add($"{where}|{problem.GetType().FullName}|{problem.Message}");
		if (isNew)
		{
			_log?.Write("Issue report", $"{plain}: {problem.Message}", succeeded: false);
			Errors?.Write(where, plain + ".", problem);
		}
	}
}
