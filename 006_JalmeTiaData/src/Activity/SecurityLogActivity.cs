using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalmeTia.Data.Activity;

/// The activity feed's source over a security log: the per-register file `security.log` carrying sign-ins,
/// wrong PINs, locks and removals.
///
/// It owns the FORMAT and the READ - parsing one timestamped line into
/// an item and presenting a file's lines NEWEST FIRST.
///
/// One line is one `yyyy-MM-dd HH:mm:ss zzz` timestamp, two spaces,
/// the writer's sentence. Who acted is read from these shapes:
///
/// - `... (by {who})` closing the sentence
/// - `... with the admin PIN ({who})`
/// - `reset by {who}: ...`
/// - sentences from the site itself, which name a person not at all:
///   those read `GALBERIX's site`
///
/// A line that does not parse is skipped, not an error - a
/// log a register cut mid-write, or one from a later build, must not
/// blank the whole page.
public sealed partial class SecurityLogActivity : IActivitySource
{
    /// The byte size of each read back from the end of a log: large
    /// enough that one read usually yields a page's worth of lines,
    /// small enough that an idle reader never holds much memory. A
    /// power of two because each read doubles while a line is too long
    /// to fit.
    public const int Block = 64 * 1024;

    /// <summary>
    /// Every item parsed from this file is stamped with this register.
    /// </summary>
    private readonly int _register;

    public SecurityLogActivity(string path, int register)
    {
        _register = register;
        FilePath = path;
    }

    /// Who did it: the shape ` (by {who})` closes most of these
    /// sentences, though `reset by {who}:` closes a PIN reset too -
    /// that is why its own shape exists rather than one catch-all.
    [GeneratedRegex(@"\(by (?<who>[^()]+)\)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex ByAtEnd();

    /// `... with the admin PIN ({who})` - the wrong-PIN sentence.
    [GeneratedRegex(@"with the admin PIN \((?<who>[^()]+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex AdminPinOf();

    /// `reset by {who}: ...` - the shape for a reset.
    [GeneratedRegex(@"\breset by (?<who>[^:]+):", RegexOptions.CultureInvariant)]
    private static partial Regex ResetBy();

    public string FilePath { get; }

    public ActivityBatch Read(ActivityQuery query, string? after, int scan)
    {
        ArgumentNullException.ThrowIfNull(query);

        // A source asked for a different register reads nothing: the
        // per-register log is scoped at the source, not
        // filtered after the read.
        if (query.Register is { } wanted && wanted != _register)
        {
            // A null cursor here marks the source as done at once.
            return new ActivityBatch([], null, null);
        }

        FileStream stream;
        try
        {
            // Shared read/write/delete lets a register keep appending to or replacing the log
            // while it is read.
            stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log nobody has written yet is simply empty.
            return new ActivityBatch([], null, null);
        }

        using (stream)
        {
            // The cursor is a byte offset into the file; no cursor means start at the end.
            // Clamping covers a log that has shrunk since.
            var at = after is null ? stream.Length : long.Parse(after, CultureInfo.InvariantCulture);
            at = Math.Min(at, stream.Length);

            var kept = new List<ActivityItem>();
            DateTimeOffset? reachedBack = null;
            var taken = 0;
            var block = Block;

            // Each read takes the bytes just before the scan point and
            // hands them to the LINES inside them in reverse, so page
            // assembly never has to sort what it gets. A line
            // fits one block only when the block is bigger than the
            // line, so a block with no break before it is read again
            // from further back, bigger. When no
            // break precedes the scan point, the file's beginning does.
            while (at > 0 && taken < scan)
            {
                // Block grows by doubling while no line break is found; each read is capped at
                // what remains before the scan point.
                var length = (int)Math.Min(block, at);
                var from = at - length;

                var buffer = new byte[length];
                stream.Position = from;
                stream.ReadExactly(buffer);

                var first = 0;
                if (from > 0)
                {
                    // Bytes before the first break may belong to a line that starts earlier, so
                    // they are left for the next read; at the file's start there is no such part.
                    var cut = Array.IndexOf(buffer, (byte)'\n');
                    if (cut < 0 || cut == length - 1)
                    {
                        block *= 2;
                        // Retries the same scan point with twice the bytes, for example 64 KiB
                        // then 128 KiB.
                        continue;
                    }

                    first = cut + 1;
                }

                foreach (var raw in Encoding.UTF8.GetString(buffer, first, length - first)
                    .Split('\n').Reverse())
                {
                    // Lines ending in CRLF lose the CR before parsing; blank pieces from the split
                    // fail to parse and are skipped.
                    var item = Parse(raw.TrimEnd('\r'));
                    if (item is null)
                    {
                        continue;
                    }

                    // Only parsed lines count toward scan, and ReachedBack follows the oldest line
                    // parsed, whether kept or not.
                    taken++;
                    reachedBack = item.At;

                    // Lines at or after To are counted but skipped; To is exclusive.
                    if (query.To is { } to && item.At >= to)
                    {
                        continue;
                    }

                    if (query.From is { } oldest && item.At < oldest)
                    {
                        // Newest first and dated: everything after
                        // this is older still.
                        at = 0;
                        break;
                    }

                    if (query.Matches(item))
                    {
                        kept.Add(item);
                    }
                }

                // Next scan point is the start of the first whole line in this block, so a cut
                // line is read whole next time.
                at = at == 0 ? 0 : from + first;
            }

            // The offset is written in the invariant culture to match the parse above.
            return new ActivityBatch(kept, at > 0 ? at.ToString(CultureInfo.InvariantCulture) : null, reachedBack);
        }
    }

    /// One log line to one item, or null when it does not parse.
    public ActivityItem? Parse(string line)
    {
        // 26 characters of timestamp, such as "2026-07-30 09:04:11 +01:00", plus at least two
        // more.
        if (line is null || line.Length < 28 || !DateTimeOffset.TryParseExact(
            line[..26], "yyyy-MM-dd HH:mm:ss zzz",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
        {
            return null;
        }

        // The same two spaces also separate a register marker from the
        // sentence, so a register-scoped line carries one more pair.
        var rest = line[26..].TrimStart();
        // With no double space the whole rest is the sentence and the register marker is empty.
        var marker = rest.IndexOf("  ", StringComparison.Ordinal);
        var registerMarker = marker >= 0 ? rest[..marker] : string.Empty;
        var sentence = marker >= 0 ? rest[(marker + 2)..].Trim() : rest;
        if (sentence.Length == 0)
        {
            return null;
        }

        // Shapes are tried in this order, so a sentence ending in "(by ...)" names that person
        // even if another shape also matches.
        var who = ByAtEnd().Match(sentence) is { Success: true } by ? by.Groups["who"].Value.Trim()
            : AdminPinOf().Match(sentence) is { Success: true } pin ? pin.Groups["who"].Value.Trim() + ", admin PIN"
            : ResetBy().Match(sentence) is { Success: true } reset ? reset.Groups["who"].Value.Trim()
            : sentence.Contains("GALBERIX's site", StringComparison.Ordinal) ? "GALBERIX's site"
            : string.Empty;

        // Only the first character is upper-cased; the rest stays as written.
        var what = char.ToUpperInvariant(sentence[0]) + sentence[1..];

        // The detail is what a reader would otherwise have to match to
        // the line by hand: the wording and where it was written. The
        // writer's own sentence is KEPT, never rewritten - it is what
        // the register wrote, and a support case reads these logs
        // against what the register showed.
        return new ActivityItem(at, who, _register, ActivityKind.UsersAndSecurity, what,
            [],
            [
                "Security event: " + what,
                "Recorded as: " + (registerMarker.Length == 0 ? "this register" : registerMarker),
                "From: this register's security log (each register keeps its own)",
            ],
            true);
    }
}
