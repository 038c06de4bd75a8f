using System.IO;
using System.Text;
using System.Text.Json;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Issues;

namespace JalmeTia.Data.Issues;

/// <summary>
/// Everything the Issues screen needs behind one object: the queue, the channel, the sender, and
/// the last list the cloud returned, which is kept on disk so it survives the program being closed.
/// </summary>
public sealed class IssueDesk
{
    public const string ListCacheFile = "list.json";
    private readonly IClock _clock;
    private readonly ActivityLog? _log;
    private readonly string? _cachePath;

    public IssueDesk(IssueQueue queue, IIssueChannel channel, IClock clock, IssueScrubber? scrubber = null,
        ActivityLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(clock);
        Queue = queue;
        Channel = channel;
        _clock = clock;
        _log = log;
        Scrubber = scrubber ?? new IssueScrubber();
        Sender = new IssueSender(queue, channel, clock, log);
        // With no queue folder the desk has no cache file, so the list starts empty and is never
        // written.
        _cachePath = queue.Folder is null ? null : Path.Combine(queue.Folder, ListCacheFile);
        (Items, ListUpdatedAt) = LoadCache();
        // The desk re-raises queue and sender changes as its own, so the screen listens to one
        // event only.
        Queue.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        Sender.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A desk with nothing on disk behind it.</summary>
    public static IssueDesk InMemory(IClock clock, ActivityLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // The simulated channel reads the same clock as the desk, so its times match the queue's.
        return new(new IssueQueue(null), new SimulatedIssueChannel(null, () => clock.Now), clock, log: log);
    }

    public IssueQueue Queue { get; }

    /// <summary>Which transport the list and the send use. Swappable; the queue on disk is the record and is not moved,
    /// so every report survives a change of channel.</summary>
    public IIssueChannel Channel { get; private set; }

    public void UseChannel(IIssueChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        Channel = channel;
        // The sender is switched too; otherwise the list would come from the new channel while
        // sends still went to the old one.
        Sender.Channel = channel;
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public IssueSender Sender { get; }
    public IssueScrubber Scrubber { get; }

    /// <summary>The last list the cloud returned, loaded from disk at start-up so it can be read before the first refresh.</summary>
    public IReadOnlyList<IssueItem> Items { get; private set; }

    /// <summary>When that list was fetched, or null if nothing has been fetched yet.</summary>
    public DateTimeOffset? ListUpdatedAt { get; private set; }

    /// <summary>Anything that changes the queue, sends it, or replaces the list. The screen redraws on this.</summary>
    public event EventHandler? Changed;

    /// <summary>Writes a report to the queue and starts sending it. The age is started now, so a shop that sends at once shows almost none.</summary>
    public QueuedIssue Submit(IssueReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Only the scrubbed copy reaches the queue; the log line below reads the unscrubbed report
        // but takes only its kind, identifier, picture count and me-too target.
        QueuedIssue queued = Queue.Enqueue(Scrubber.Scrub(report), _clock.Now);
        string pictures = report.PictureCount switch { 0 => string.Empty, 1 => ", 1 picture", var n => $", {n} pictures" };
        _log?.Write("Issue report", report.MeTooOf is null
            ? $"queued {report.Kind.ToString().ToLowerInvariant()} ({report.Id:D}{pictures})"
            : $"queued a me too on {report.MeTooOf} ({report.Id:D}{pictures})");
        // Sending starts after the report is safely on disk, so a failed send still leaves it
        // queued.
        Sender.Kick();
        return queued;
    }

    /// <summary>Fetches the list. A failure keeps the old one and returns the reason instead of throwing, because the screen stays useful.</summary>
    public async Task<IssueListResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        IssueListResult result;
        try { result = await Channel.ListAsync(cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception) { result = IssueListResult.Unreachable(exception.Message); }

        // Any answer, reached or not, tells the sender whether the channel can be contacted.
        Sender.NoteContact(result.Reached, result.Message);
        // An unreached result leaves the old list and its time in place, so a failed refresh never
        // blanks the screen.
        if (result.Reached)
        {
            Items = result.Items;
            ListUpdatedAt = _clock.Now;
            SaveCache();
        }
        // Raised on failure too, so the screen can show the reason.
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    private (IReadOnlyList<IssueItem> Items, DateTimeOffset? UpdatedAt) LoadCache()
    {
        try
        {
            if (_cachePath is not null && File.Exists(_cachePath))
            {
                ListCache? cache = JsonSerializer.Deserialize<ListCache>(File.ReadAllText(_cachePath), IssueJson.Options);
                if (cache is not null) return (cache.Items, cache.UpdatedAt);
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        return (Array.Empty<IssueItem>(), null);
    }

    private void SaveCache()
    {
        // Nothing is saved before the first successful fetch.
        if (_cachePath is null || ListUpdatedAt is not { } updatedAt) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // Written to a side file and then moved over, so a crash mid-write leaves the previous
            // cache whole.
            File.WriteAllText(_cachePath + ".tmp", JsonSerializer.Serialize(new ListCache(updatedAt, Items), IssueJson.Options), new UTF8Encoding(false));
            File.Move(_cachePath + ".tmp", _cachePath, overwrite: true);
        }
        catch (IOException) { }
    }

    private sealed record ListCache(DateTimeOffset UpdatedAt, IReadOnlyList<IssueItem> Items);
}
