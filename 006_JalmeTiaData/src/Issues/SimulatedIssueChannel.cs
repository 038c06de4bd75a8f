using System.Globalization;
using System.Text;
using System.Text.Json;
using JalmeTia.Core.Install;
using JalmeTia.Core.Issues;
using JalmeTia.Devices.Fakes;

namespace JalmeTia.Data.Issues;

/// <summary>
/// A folder standing in for the office issue service, for offline
/// development and the support folder's demo mode. It is asynchronous (each
/// method does file I/O) but finishes before the task returns, so the in-memory
/// simulations a JalmeTia.Simulation can build stay deterministic. Set
/// <see cref="Offline"/> to model the office being unreachable: sends report
/// the report will be tried again and listing reports it unreachable.
///
/// The folder is one <see cref="StateFile"/> plus one log
/// (<see cref="SimulatedOutput"/>): the issues the service holds and
/// the report ids it has received, ordered, kept as the whole story of the
/// simulated site - restarting the program with the same folder picks up where
/// it left off.
/// </summary>
public sealed class SimulatedIssueChannel : ISimulatedIssueChannel
{
    /// <summary>The file that holds the issues and the received report ids.</summary>
    public const string StateFile = "site.json";

    /// <summary>The name of the service's per-day log file.</summary>
    public const string LogName = "site.log";

    private sealed record SiteState(
        IReadOnlyList<IssueItem> Items,
        IReadOnlyList<ReceivedReport> Received);

    private sealed record ReceivedReport(Guid ReportId, string ItemId);

    private readonly Lock _gate = new();
    private readonly Func<DateTimeOffset> _now;
    private readonly SimulatedOutput? _output;
    private readonly List<IssueItem> _items;
    private readonly Dictionary<Guid, string> _received;

    /// <summary>
    /// Opens the channel over <paramref name="folder"/> (a run's, or the picker's,
    /// choice - null, blank and the empty string keep an empty in-memory channel
    /// that forgets). A <see cref="StateFile"/> already there is loaded as is,
    /// <paramref name="items"/> being the fallback (the sample issues when there
    /// is none).
    /// </summary>
    public SimulatedIssueChannel(string? folder, Func<DateTimeOffset> now,
        IEnumerable<IssueItem>? items = null)
    {
        // The clock is checked first because both the log and the sample dates depend on it.
        ArgumentNullException.ThrowIfNull(now);
        _now = now;
        var trimmed = folder?.Trim() ?? string.Empty;
        // A folder of only spaces trims to empty and so gives the in-memory channel, same as null.
        _output = trimmed.Length > 0 ? new SimulatedOutput(trimmed, now) : null;
        var state = Load();
        // A loaded state wins over the items given, even when its list is empty.
        _items = state?.Items.ToList() ?? (items ?? SampleItems(now())).ToList();
        // ToDictionary throws on a repeated report id, which a file written by Save never holds
        // since it comes from a dictionary.
        _received = state?.Received.ToDictionary(r => r.ReportId, r => r.ItemId)
            ?? new Dictionary<Guid, string>();
    }

    /// <summary>The default folder of the simulated site, under the program's documents folder.</summary>
    public static string DocumentsFolder => Path.Combine(ProgramIdentity.DocumentsFolder(), "Simulated issue site");

    /// <summary>The channel's display name.</summary>
    public string Name => "Simulated issue site";

    /// <inheritdoc/>
    public bool Offline { get; set; }

    /// <summary>
    /// Where the issue site is on disk. Empty for an in-memory channel
    /// that keeps nothing.
    /// </summary>
    public string Folder => _output?.Root ?? string.Empty;

    /// <summary>How many distinct reports the site has received.</summary>
    public int ReceivedCount
    {
        // The count is read under the lock because sends change the dictionary.
        get { using (_gate.EnterScope()) { return _received.Count; } }
    }

    /// <inheritdoc/>
    public Task<IssueDelivery> SendAsync(IssueReport report, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        cancellationToken.ThrowIfCancellationRequested();
        // Offline is checked before the lock and before deduplication, so nothing is recorded
        // while offline and the till is told to try again.
        if (Offline)
        {
            return Task.FromResult(IssueDelivery.NotYet("no internet (simulated)"));
        }
        // The check and the write happen under one lock, so two sends of the same report id cannot
        // both add an issue.
        using var scope = _gate.EnterScope();
        // A report id already received returns the item it went to without counting again, so a
        // till that retries after a lost answer does not duplicate an issue or a "me too".
        if (_received.TryGetValue(report.Id, out var existing))
        {
            return Task.FromResult(IssueDelivery.Stored(existing, "already stored"));
        }
        // A "me too" for an issue the site holds adds to its count; anything else is a new issue.
        var target = report.MeTooOf is { } wanted
            ? _items.FindIndex(i => i.Id == wanted) : -1;
        string itemId;
        if (target >= 0)
        {
            // Items are records, so the count is raised by replacing the element with a copy
            // rather than changing it in place.
            _items[target] = _items[target] with { MeTooCount = _items[target].MeTooCount + 1 };
            itemId = _items[target].Id;
        }
        else
        {
            itemId = NextId();
            _items.Add(new IssueItem(
                itemId, report.Kind, report.Title, report.Description, IssueStatus.Open,
                report.CreatedAt, report.Diagnostics.StationName));
        }
        // The id is remembered before the write to disk, so a failed write still leaves the report
        // deduplicated for this run.
        _received[report.Id] = itemId;
        Record(report, itemId, target >= 0);
        return Task.FromResult(IssueDelivery.Stored(itemId, "sent"));
    }

    /// <inheritdoc/>
    public Task<IssueListResult> ListAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Offline)
        {
            return Task.FromResult(IssueListResult.Unreachable("no internet (simulated)"));
        }
        using var scope = _gate.EnterScope();
        // A copy is handed out so the caller's list does not change under later sends.
        IReadOnlyList<IssueItem> copy = [.. _items];
        return Task.FromResult(IssueListResult.Of(copy));
    }

    /// <summary>
    /// A few issues in different states, for the picker demo and the tests.
    /// Dated relative to <paramref name="now"/>.
    /// </summary>
    public static IReadOnlyList<IssueItem> SampleItems(DateTimeOffset now) =>
    [
        new("GT-7", IssueKind.Problem, "Receipt printer needs switching off and on after lunch",
            "It stops printing mid-afternoon; the light is green. Switching it off and on fixes it.",
            IssueStatus.Resolved, now.AddDays(-3).AddHours(-2), "Register 1",
            Reply: "Thanks - we can see it in the reports. It is tracked and we are testing a fix.",
            MeTooCount: 2),
        new("GT-9", IssueKind.Idea, "Remember the last vendor after a sale",
            "Most sales are one vendor. It would save typing the code again for the next customer.",
            IssueStatus.Open, now.AddDays(-1).AddHours(-5), "Register 1"),
        new("GT-5", IssueKind.Problem, "Card terminal shows offline first thing in the morning",
            "It comes back after a minute or two.",
            IssueStatus.Open, now.AddDays(-5), "Register 1", MeTooCount: 1),
        new("GT-8", IssueKind.Idea, "How do I make the text bigger?",
            "Hard to read from across the counter.",
            IssueStatus.Resolved, now.AddDays(-6), "Register 1",
            Reply: "Ctrl-Plus makes everything bigger and Ctrl-0 goes back to Auto. "
                + "Settings (F12), Display has text size too.",
            StatusNote: "Answered - nothing needed changing."),
        new("GT-3", IssueKind.Idea, "Show the booth number in the vendor lookup", string.Empty,
            IssueStatus.Resolved, now.AddDays(-9), "Register 1",
            StatusNote: "F3 now shows each vendor's booth beside the name.", FixedIn: "0.3"),
        new("GT-4", IssueKind.Idea, "Show the date in big letters on the sale screen", string.Empty,
            IssueStatus.Open, now.AddDays(-8), "Register 1",
            StatusNote: "The date is in the status bar beside the next invoice number; bigger "
                + "would push the totals off small screens."),
    ];

    private string NextId()
    {
        // Ids that are not "GT-" followed by plain digits count as 0; NumberStyles.None rejects
        // signs and spaces, so "GT--4" or "GT- 4" never sets the next number.
        var numbers = _items.Select(i => i.Id.StartsWith("GT-", StringComparison.Ordinal)
            && int.TryParse(i.Id.AsSpan(3), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0);
        // The next id is one past the highest, so with GT-3 to GT-9 held it is GT-10; with no
        // items it is GT-1. Gaps are never refilled.
        return string.Create(CultureInfo.InvariantCulture, $"GT-{numbers.DefaultIfEmpty(0).Max() + 1}");
    }

    private void Record(IssueReport report, string itemId, bool meToo)
    {
        if (_output is null)
        {
            return;
        }
        try
        {
            var kind = meToo ? $"me too {itemId}" : $"{report.Kind.ToString().ToLowerInvariant()} {itemId}";
            var path = _output.WriteText(
                $"{_output.Stamp} {kind} {report.Title}", ".json", JsonSerializer.Serialize(report, IssueJson.Options));
            var log = Path.Combine(_output.DayFolder, LogName);
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{_now():HH:mm:ss}  received {kind} from {report.Diagnostics.StationName}: \"{report.Title}\" "
                    + $"(report {report.Id:D}) -> {path}{Environment.NewLine}");
            // UTF8Encoding(false) writes no byte-order mark, so appending to an existing log never
            // puts one in the middle of the file.
            File.AppendAllText(log, line, new UTF8Encoding(false));
            // Saving comes after the report file and log line, so if either of those throws the
            // state file keeps its previous contents.
            Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The story is best-effort - the report stays recorded in memory.
        }
    }

    /// <summary>
    /// Returns null for an in-memory channel, a missing file, or one that cannot be read or parsed,
    /// and the caller then starts from the fallback items.
    /// </summary>
    private SiteState? Load()
    {
        if (_output is null)
        {
            return null;
        }
        var path = Path.Combine(_output.Root, StateFile);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SiteState>(File.ReadAllText(path), IssueJson.Options)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private void Save()
    {
        var path = Path.Combine(_output!.Root, StateFile);
        var state = new SiteState([.. _items], [.. _received.Select(r => new ReceivedReport(r.Key, r.Value))]);
        // Writing to a side file and moving it over the state file means a crash mid-write leaves
        // the old state file whole rather than a half-written one.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, IssueJson.Options), new UTF8Encoding(false));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
