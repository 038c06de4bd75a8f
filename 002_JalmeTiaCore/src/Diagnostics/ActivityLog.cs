using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using System.Globalization;
using System.Threading;

namespace JalmeTia.Core.Diagnostics;

/// <summary>
/// The register's own journal of what it is doing — sends that failed, idle locks,
/// security events. Kept in memory as two capped rings, one for
/// <see cref="Sources.Security"/> and one for everything else, so a flood of ordinary
/// lines cannot push the security lines out.
/// </summary>
public sealed class ActivityLog
{
    /// <summary>
    /// The clock is injectable, so tests can fix the time stamped on each line.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// A log that keeps at most <paramref name="capacity"/> of the most recent lines in
    /// each ring.
    /// </summary>
    public ActivityLog(Func<DateTimeOffset>? now = null, int capacity = 500)
    {
        // A capacity below one would make the trim loop empty every ring on each write, so it is
        // refused.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _now = now ?? (() => DateTimeOffset.Now);
        Capacity = capacity;
    }

    /// <summary>The most lines kept in each ring.</summary>
    public int Capacity { get; }

    /// <summary>
    /// Record one line: when, which subsystem, what happened, and — where the caller
    /// knows — whether it worked. The message is redacted before it is kept: card
    /// numbers first, then gift card codes, then tax identifiers.
    /// </summary>
    public void Write(string source, string message, bool? succeeded = null)
    {
        // The entry is built and redacted before the lock is taken. The redaction work then never
        // holds up other writers.
        var entry = new ActivityEntry(
            _now(),
            source ?? string.Empty,
            TaxIdFilter.Redact(GiftCardCode.Redact(CardNumberFilter.Redact(message))),
            succeeded);
        using (_gate.EnterScope())
        {
            // Routing uses the same rule as StreamOf, so Last always finds a source's lines in the
            // ring they were written to.
            var stream = StreamOf(entry.Source) == ActivityStream.Security ? _security : _general;
            // The counter is shared by both rings and bumped under the lock. Its values are
            // therefore unique and give a total order across the rings.
            stream.AddLast((++_written, entry));
            // The oldest lines are dropped one at a time, which keeps each ring at or below
            // Capacity.
            while (stream.Count > Capacity)
                stream.RemoveFirst();
        }
    }

    /// <summary>
    /// Which of the two rings a line belongs in: only the exact source
    /// <see cref="Sources.Security"/> goes to the security ring.
    /// </summary>
    public static ActivityStream StreamOf(string source)
        => string.Equals(source, Sources.Security, StringComparison.Ordinal)
            ? ActivityStream.Security
            : ActivityStream.General;

    /// <summary>
    /// The most recent <paramref name="count"/> lines, oldest first — both rings,
    /// merged by write order.
    /// </summary>
    public IReadOnlyList<ActivityEntry> Tail(int count)
    {
        // A negative count is treated as zero and returns an empty list.
        var kept = Math.Max(0, count);
        // The most recent count lines are taken from each ring before merging. The true newest
        // count must lie within these, because a ring holds its lines in write order. Example:
        // with count 3, general lines numbered 1, 4 and 5, and security lines numbered 2 and 6,
        // the result is 4, 5 and 6.
        using var _ = _gate.EnterScope();
        // Merged by the number written under this lock, not by each line's own clock read.
        return [.. _general.Skip(Math.Max(0, _general.Count - kept)).Concat(_security.Skip(Math.Max(0, _security.Count - kept)))
            .OrderBy(e => e.n)
            .TakeLast(kept)
            .Select(e => e.l)];
    }

    /// <summary>
    /// <paramref name="general"/> lines of everything else and <paramref name="security"/>
    /// lines of <see cref="Sources.Security"/>, merged by write order.
    /// </summary>
    public IReadOnlyList<ActivityEntry> Tail(int general, int security)
    {
        // Each ring is trimmed to its own count. Unlike Tail(count), the merged result is not cut
        // back afterwards, so up to general + security lines come back.
        using var _ = _gate.EnterScope();
        return [.. _general.Skip(Math.Max(0, _general.Count - Math.Max(0, general)))
            .Concat(_security.Skip(Math.Max(0, _security.Count - Math.Max(0, security))))
            .OrderBy(e => e.n).Select(e => e.l)];
    }

    /// <summary>
    /// The most recent <paramref name="count"/> lines of ONE ring, oldest first.
    /// </summary>
    public IReadOnlyList<ActivityEntry> Tail(int count, ActivityStream stream)
    {
        // This overload reads the ring only and does no merge, so the write numbers are not needed
        // for ordering.
        using var _ = _gate.EnterScope();
        var ring = stream == ActivityStream.Security ? _security : _general;
        // A ring is already in write order, so its own index is the chronology.
        return [.. ring.Skip(Math.Max(0, ring.Count - Math.Max(0, count))).Select(e => e.l)];
    }

    /// <summary>
    /// The newest line of ONE source, or null when that source has none.
    /// </summary>
    public ActivityEntry? Last(string source)
    {
        // The ring is walked from its newest end, so the first match is the newest line of that
        // source. Other sources sharing the general ring are skipped by the exact ordinal match.
        using var _ = _gate.EnterScope();
        // A source's lines live in one ring only, and only that source's lines count.
        for (var node = (StreamOf(source) == ActivityStream.Security ? _security : _general).Last; node is not null; node = node.Previous)
            if (string.Equals(node.Value.l.Source, source, StringComparison.Ordinal))
                return node.Value.l;
        return null;
    }

    /// <summary>The write order each ring keeps its lines in — the merge between them.</summary>
    private readonly LinkedList<(long n, ActivityEntry l)> _security = [], _general = [];

    /// <summary>
    /// One lock guards both rings and the counter, so a write and a read never see a ring
    /// half-trimmed.
    /// </summary>
    private readonly Lock _gate = new();

    private long _written;

    /// <summary>The names the source strings take — one place so the log screen, the
    /// bundle, and the tests agree on what a line is called.</summary>
    public static class Sources
    {
        /// <summary>
        /// These strings appear in the log and the bundle. Renaming one splits old lines from new
        /// ones. Changing Security also moves lines between rings.
        /// </summary>
        public const string Sale = "Sale";
        public const string ReceiptPrinter = "Receipt printer";
        public const string CashDrawer = "Cash drawer";
        public const string CardTerminal = "Card terminal";
        public const string Issues = "Issue report";
        public const string Security = "Security";
        public const string DealerAccounts = "Vendor accounts";
        public const string Dealers = "Vendors";
        public const string Customers = "Customers";
        public const string Settings = "Settings";
        public const string Booths = "Booths";
        public const string Sync = "Sync";
        public const string Registers = "Registers";
        public const string Licence = "Licence";
        public const string VendorPortal = "Vendor portal";
        public const string TimeClock = "Time clock";
        public const string Keyboard = "Keyboard";
    }
}

/// <summary>
/// One line of the register's journal. <see cref="Succeeded"/> is three-valued because
/// a line may be neither a success nor a failure.
/// </summary>
public sealed record ActivityEntry(DateTimeOffset At, string Source, string Message, bool? Succeeded = null)
{
    /// <summary>
    /// One line, as the screen and the bundle print it.
    /// </summary>
    public string Line
        => string.Create(CultureInfo.InvariantCulture, $"{At:HH:mm:ss}  {Source,-16}  {(Succeeded == false ? "FAILED " : string.Empty)}{Message}");
}
