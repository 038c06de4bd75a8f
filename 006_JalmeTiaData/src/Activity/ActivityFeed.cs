namespace JalmeTia.Data.Activity;

/// Several sources merged into one newest-first list:
/// the business log, each vendor's movements and each register's
/// security log. Each source is read one page at a time and a source
/// is asked again only when its own next entry could still be the
/// newest unshown one; the feed never reads a source in full and
/// never presents an item out of order.
public sealed class ActivityFeed
{
    /// Entries read from a source per round. A source may need
    /// several rounds for one page (every entry leaving the page
    /// was filtered out).
    public const int ScanPerRead = 500;

    /// Entries scanned (read, whether kept or not) for one page.
    /// Past this the reader asks rather than reading on for
    /// nothing.
    public const int ScanPerPage = 5000;

    /// <summary>
    /// One state per source, in the order given; Next reads them in that order each round.
    /// </summary>
    private readonly List<SourceState> _sources;
    private readonly ActivityQuery _query;

    public ActivityFeed(ActivityQuery query, IEnumerable<IActivitySource> sources)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(sources);
        _query = query;
        _sources = [.. sources.Select(s => new SourceState(s))];
    }

    /// True once every source has been read to its end and its
    /// buffered entries have all been presented: the page under
    /// construction really is the last.
    public bool Exhausted => _sources.All(s => s.Done && s.Buffer.Count == 0);

    /// <summary>
    /// Builds one page of up to count items; a page may come back short when a still-open source
    /// has not read back far enough.
    /// </summary>
    public ActivityPage Next(int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        var items = new List<ActivityItem>(count);

        foreach (var source in _sources)
        {
            // The scan cap is per page, so each call resets every source's count.
            source.ScannedThisPage = 0;
        }

        while (items.Count < count)
        {
            // A source is asked again only when its buffer is empty
            // and its reader has not said it is finished.
            foreach (var source in _sources.Where(s => s.Buffer.Count == 0 && !s.Done))
            {
                while (source.Buffer.Count == 0
                    && !source.Done
                    && source.ScannedThisPage < ScanPerPage)
                {
                    // Repeats while every entry read was filtered out, up to ScanPerPage entries
                    // scanned; a source that hits the cap stays empty but not done.
                    source.Fill(_query);
                }
            }

            // The newest head among the buffers goes next; each buffer is already newest first.
            var leading = _sources
                .Where(s => s.Buffer.Count > 0)
                .OrderByDescending(s => s.Buffer.Peek().At)
                .FirstOrDefault();

            if (leading is null)
            {
                break;  // every source is finished and empty
            }

            // A buffered item may be older than entries a source has
            // not yet been asked for: that source must be asked too
            // before this item is shown, or the page is unsorted. A
            // source that has not said how far back it read counts
            // as such a source.
            var item = leading.Buffer.Peek();
            var unread = _sources.Any(
                s => s.Buffer.Count == 0 && !s.Done
                    && (s.ReachedBack is not { } back || back > item.At));
            if (unread)
            {
                // Stops short rather than show an item that an unasked source could still beat.
                break;
            }

            items.Add(leading.Buffer.Dequeue());
        }

        // More stays true while any source is unfinished or still holds buffered items.
        var more = !Exhausted;

        // The aim moves back by itself when the page stopped short
        // of full: the newest point a still-open source has read
        // back to.
        var aimBack = more && items.Count < count
            ? _sources
                .Where(s => !s.Done)
                .Select(s => s.ReachedBack)
                .Where(back => back is not null)
                .DefaultIfEmpty()
                .Max()
            : null;

        // aimBack is null when the page filled or nothing is left.
        return new ActivityPage(items, more, aimBack);
    }

    private sealed class SourceState(IActivitySource source)
    {
        public Queue<ActivityItem> Buffer { get; } = new();

        public string? Cursor { get; private set; }
        public bool Done { get; private set; }
        public DateTimeOffset? ReachedBack { get; private set; }
        public int ScannedThisPage { get; set; }

        public void Fill(ActivityQuery query)
        {
            var batch = source.Read(query, Cursor, ActivityFeed.ScanPerRead);
            // Counts the full read size, not the entries returned, so filtered rounds still use up
            // the page cap.
            ScannedThisPage += ActivityFeed.ScanPerRead;

            foreach (var item in batch.Items)
            {
                Buffer.Enqueue(item.Cleaned());
            }

            Cursor = batch.Next;
            // A null cursor from the source is the only sign that it has finished.
            Done = batch.Next is null;

            // A batch that reports no date keeps the one already known.
            ReachedBack = batch.ReachedBack ?? ReachedBack;
        }
    }
}
