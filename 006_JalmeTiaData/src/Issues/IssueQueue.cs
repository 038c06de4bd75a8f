using System.Text.Json;
using JalmeTia.Core.Install;
using JalmeTia.Core.Issues;

namespace JalmeTia.Data.Issues;

/// <summary>A report that has not been accepted yet, with how much is known about the attempts so far.</summary>
public sealed record QueuedIssue(
    IssueReport Report,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    string? LastProblem = null,
    DateTimeOffset? SentAt = null,
    string? RemoteId = null)
{
    /// <summary>True once the channel has accepted it. These stay on disk so a report is never asked for twice.</summary>
    public bool IsSent => SentAt is not null;
}

/// <summary>
/// Reports the shop has filed, on disk under the shop's own folder. One file per report, named by
/// its identifier, so adding the same report twice is harmless.
///
/// Two folders: <c>waiting</c> holds what has not gone, <c>sent</c> holds what has. Sent reports are
/// kept rather than deleted, so "what have we told them" can still be answered afterwards.
/// </summary>
public sealed class IssueQueue
{
    private const string WaitingFolder = "waiting";
    private const string SentFolder = "sent";
    private const string DamagedFolder = "damaged";
    private readonly Dictionary<string, string>? _memory;
    private readonly Lock _gate = new();

    public IssueQueue(string? folder)
    {
        Folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        _memory = Folder is null ? new Dictionary<string, string>(StringComparer.Ordinal) : null;
    }

    /// <summary>Null for a queue that only lives in memory.</summary>
    public string? Folder { get; }

    public static string DefaultFolder => System.IO.Path.Combine(ProgramIdentity.UserFolder(), "Issues");

    public event EventHandler? Changed;

    /// <summary>Adds a report if it is not already there. The age clock starts now, at the moment the shop pressed send.</summary>
    public QueuedIssue Enqueue(IssueReport report, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(report);
        using (_gate.EnterScope())
        {
            // The same identifier, sent or waiting, returns what is already stored and neither
            // rewrites it nor raises Changed.
            if (Find(report.Id) is { } existing) return existing;
            Write(Path(WaitingFolder, report.Id), new QueuedIssue(report, 0, now));
        }
        // Raised outside the lock so a handler that reads the queue cannot deadlock on it.
        Raise();
        // Read back rather than built here, so the caller gets exactly what was written.
        return Find(report.Id)!;
    }

    public void Update(QueuedIssue queued)
    {
        ArgumentNullException.ThrowIfNull(queued);
        // A waiting record never carries a send time, so an update cannot make it look sent.
        using (_gate.EnterScope()) Write(Path(WaitingFolder, queued.Report.Id), queued with { SentAt = null });
        Raise();
    }

    /// <summary>Moves a report that has been accepted out of the to-send list.</summary>
    public QueuedIssue MarkSent(QueuedIssue queued, string? remoteId, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(queued);
        QueuedIssue recorded = queued with
        {
            // The pictures went with the report and are not kept in the sent record.
            Report = queued.Report with { Pictures = null },
            Attempts = queued.Attempts + 1,
            SentAt = at,
            RemoteId = remoteId,
            LastProblem = null,
        };

        using (_gate.EnterScope())
        {
            // The sent copy is written before the waiting one is deleted; a crash between the two
            // leaves it in both, and the sent copy wins.
            Write(Path(SentFolder, queued.Report.Id), recorded);
            Delete(Path(WaitingFolder, queued.Report.Id));
        }
        Raise();
        return recorded;
    }

    /// <summary>True once the channel has accepted this report.</summary>
    public bool IsSent(Guid id)
    {
        using (_gate.EnterScope()) return Exists(Path(SentFolder, id));
    }

    /// <summary>What has not been accepted yet, oldest first.</summary>
    public IReadOnlyList<QueuedIssue> Waiting()
    {
        using (_gate.EnterScope())
            return ReadAll(WaitingFolder).Where(q => !Exists(Path(SentFolder, q.Report.Id)))
                .OrderBy(q => q.Report.CreatedAt).ToArray();
    }

    /// <summary>What has been accepted, newest first.</summary>
    public IReadOnlyList<QueuedIssue> Sent()
    {
        using (_gate.EnterScope()) return ReadAll(SentFolder).OrderByDescending(q => q.SentAt).ToArray();
    }

    public QueuedIssue? Find(Guid id)
    {
        // Sent is checked first, matching the rule that a sent copy overrides a waiting one.
        using (_gate.EnterScope()) return Read(Path(SentFolder, id)) ?? Read(Path(WaitingFolder, id));
    }

    /// <summary>
    /// The file that a report lives in, keyed by the identifier.
    /// </summary>
    private string Path(string folder, Guid id) => System.IO.Path.Combine(Folder ?? string.Empty, folder, id.ToString("D") + ".json");

    private void Write(string path, QueuedIssue queued)
    {
        string text = JsonSerializer.Serialize(queued, IssueJson.Options);
        if (_memory is not null) { _memory[path] = text; return; }

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
        // Replacing the file in one move means a reader sees either the old record or the new one,
        // never half of it.
        File.Move(temp, path, overwrite: true);
    }

    private void Delete(string path)
    {
        if (_memory is not null) { _memory.Remove(path); return; }
        // Deleting a file already gone is not an error.
        if (File.Exists(path)) File.Delete(path);
    }

    private bool Exists(string path) => _memory?.ContainsKey(path) ?? File.Exists(path);

    private QueuedIssue? Read(string path)
    {
        string? text = _memory is not null
            ? _memory.TryGetValue(path, out string? inMemory) ? inMemory : null
            : File.Exists(path) ? File.ReadAllText(path) : null;
        if (text is null) return null;

        // A file holding JSON null counts as damaged, the same as one that does not parse.
        try { return JsonSerializer.Deserialize<QueuedIssue>(text, IssueJson.Options) ?? throw new JsonException("Empty queue file."); }
        catch (JsonException)
        {
            // A file that no longer parses must not stop the rest of the queue. Moving it aside keeps
            // it for a look without tripping over it again on every start-up.
            SetAside(path);
            return null;
        }
    }

    private IEnumerable<QueuedIssue> ReadAll(string folder)
    {
        IEnumerable<string> paths = _memory is not null
            ? _memory.Keys.Where(k => System.IO.Path.GetDirectoryName(k) == System.IO.Path.Combine(Folder ?? string.Empty, folder)).ToArray()
            : Directory.Exists(System.IO.Path.Combine(Folder!, folder))
                ? Directory.GetFiles(System.IO.Path.Combine(Folder!, folder), "*.json") : Array.Empty<string>();
        // Unreadable files come back as null and are dropped, so one bad file costs only itself.
        return paths.Select(Read).OfType<QueuedIssue>();
    }

    private void SetAside(string path)
    {
        // In memory a bad entry is simply dropped, as there is nowhere to put it.
        if (_memory is not null) { _memory.Remove(path); return; }
        string damaged = System.IO.Path.Combine(Folder!, DamagedFolder);
        Directory.CreateDirectory(damaged);
        // Overwrite lets a file with the same name replace an earlier damaged copy.
        File.Move(path, System.IO.Path.Combine(damaged, System.IO.Path.GetFileName(path)), overwrite: true);
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
