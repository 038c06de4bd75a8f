using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>
/// One sale or refund waiting to reach the cheque service - in real time or on the next dial.
/// </summary>
/// <param name="Event">The movement. Never changes; its ID is the name of the file.</param>
/// <param name="Attempts">How many times GT's site has been asked.</param>
/// <param name="NextAttemptAt">When the next try is due; for a refused movement, when GT's site refused it.</param>
/// <param name="LastProblem">The most recent reason the attempt failed, in plain words. None if it never has.</param>
/// <param name="SentAt">Set once GT's site has taken it. Null while still waiting or refused.</param>
public sealed record QueuedRegisterEvent(
    RegisterEvent Event,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    string? LastProblem = null,
    DateTimeOffset? SentAt = null,
    string? Outcome = null,
    bool Duplicate = false,
    SiteRefusal Refusal = SiteRefusal.None)
{
    /// <summary>Whether GT's site said this delivery was a repeat.</summary>
    public bool Duplicate { get; init; } = Duplicate;

    /// <summary>
    /// Why GT's site did not take the movement. Unreachable until GT's site has said no.
    /// </summary>
    public SiteRefusal Refusal { get; init; } = Refusal;

    /// <summary>
    /// True once GT's site has taken the movement.
    /// </summary>
    public bool IsSent => SentAt is not null;
}

/// <summary>
/// The waiting room between a sale and GT's cheque service: each movement is written to disk
/// before anyone tries to send it, and only a real answer from GT's site moves it on.
/// </summary>
/// <remarks>
/// One folder per outcome rather than a field inside the file, so whether a delivery is still owed is a file check.
/// </remarks>
public sealed class RegisterEventQueue
{
    /// <summary>Inside the data folder, beside the database and the other files the register keeps.</summary>
    public const string FolderName = "site-events";
    private const string WaitingFolder = "waiting";
    private const string SentFolder = "sent";
    private const string RefusedFolder = "refused";
    private const string DamagedFolder = "damaged";
    private const string StateFile = "site-registers.json";
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Lock _gate = new();

    // With no folder, everything stays in memory behind the same locking.
    private readonly Dictionary<string, string>? _memory;

    /// <param name="folder">Where the files go (<see cref="In"/> for the normal place). Null keeps the queue in memory.</param>
    public RegisterEventQueue(string? folder)
    {
        Folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        _memory = Folder is null ? new Dictionary<string, string>(StringComparer.Ordinal) : null;
    }

    /// <summary>Where the files are, or null when kept in memory.</summary>
    public string? Folder { get; }

    /// <summary>Where the queue folder belongs under a data folder (beside the database and the licence files).</summary>
    public static string In(string dataFolder) => System.IO.Path.Combine(dataFolder, FolderName);

    /// <summary>Raised after anything changes, so whatever is showing the queue can refresh.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Remember one movement until GT's site has said what it makes of it. Asking twice about one is harmless: it
    /// returns the movement already there, so the caller can hand the original back as the recorded outcome.
    /// </summary>
    /// <exception cref="ArgumentException">The movement is not a whole one (<see cref="RegisterEvent.Problem"/>).</exception>
    public QueuedRegisterEvent Enqueue(RegisterEvent e, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Never write down half a movement.
        var problem = e.Problem();
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(e));
        }
        using (_gate.EnterScope())
        {
            // Sent and refused folders count too, so a movement already settled is never queued
            // again under the same ID.
            var existing = Find(e.Id);
            if (existing is not null)
            {
                return existing;
            }
            // A new movement starts with no attempts and is due at once, at the time it was
            // queued.
            Write(Path(WaitingFolder, e.Id), new QueuedRegisterEvent(e, 0, now));
        }
        // Raised outside the lock, so a handler that reads the queue does not run while holding
        // it.
        Raise();
        // Read back after the lock is released, so another thread may have moved it on; it still
        // exists in one of the three folders.
        return Find(e.Id)!;
    }

    /// <summary>
    /// Rewrite a movement in the waiting folder without moving it on.
    /// </summary>
    public void Update(QueuedRegisterEvent queued)
    {
        ArgumentNullException.ThrowIfNull(queued);
        using (_gate.EnterScope())
        {
            // Still waiting, after all: SentAt only ever records a real answer, and nothing in this folder has one.
            Write(Path(WaitingFolder, queued.Event.Id), queued with { SentAt = null });
        }
        Raise();
    }

    /// <summary>A delivery GT's site confirmed: moved out of the way of the retry.</summary>
    public QueuedRegisterEvent MarkSent(QueuedRegisterEvent queued, string outcome, DateTimeOffset at, bool duplicate = false)
    {
        ArgumentNullException.ThrowIfNull(queued);
        var sent = queued with { Attempts = queued.Attempts + 1, SentAt = at, Outcome = outcome, LastProblem = null, Duplicate = duplicate, Refusal = SiteRefusal.None };
        using (_gate.EnterScope())
        {
            // The new file is written before the waiting one is deleted; a crash between leaves
            // both, and Find and Waiting both prefer the settled copy.
            Write(Path(SentFolder, queued.Event.Id), sent);
            Delete(Path(WaitingFolder, queued.Event.Id));
        }
        Raise();
        return sent;
    }

    /// <summary>
    /// GT's service understood the delivery and said no to this one for good. Kept rather than deleted,
    /// and out of the retry: sending the same movement again could not succeed.
    /// </summary>
    /// <param name="queued">What dispatch was asked to send.</param>
    /// <param name="why">Why GT's service refused, in plain words.</param>
    /// <param name="at">When the delivery gave up.</param>
    public QueuedRegisterEvent MarkRefused(QueuedRegisterEvent queued, string why, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(queued);
        // NextAttemptAt is reused to hold the refusal time, which is what Refused sorts by.
        var refused = queued with { Attempts = queued.Attempts + 1, SentAt = null, Outcome = RefusedFolder, LastProblem = why, NextAttemptAt = at, Refusal = SiteRefusal.Request };
        using (_gate.EnterScope())
        {
            Write(Path(RefusedFolder, queued.Event.Id), refused);
            Delete(Path(WaitingFolder, queued.Event.Id));
        }
        Raise();
        return refused;
    }

    /// <summary>
    /// Everything neither sent nor refused, oldest first - the order the movements happened, so a dial replays them
    /// the way the register made them.
    /// </summary>
    public IReadOnlyList<QueuedRegisterEvent> Waiting()
    {
        using (_gate.EnterScope())
        {
            return [.. ReadAll(WaitingFolder)
                .Where(q => !Exists(Path(SentFolder, q.Event.Id)) && !Exists(Path(RefusedFolder, q.Event.Id)))
                .OrderBy(q => q.Event.At)
                .ThenBy(q => q.Event.Id)];
        }
    }

    /// <summary>
    /// The movements GT's service has confirmed, newest first.
    /// </summary>
    public IReadOnlyList<QueuedRegisterEvent> Sent()
    {
        using (_gate.EnterScope())
        {
            return [.. ReadAll(SentFolder).OrderByDescending(q => q.SentAt)];
        }
    }

    /// <summary>
    /// The movements GT's site has said it will not take, newest first by when it refused them.
    /// </summary>
    public IReadOnlyList<QueuedRegisterEvent> Refused()
    {
        using (_gate.EnterScope())
        {
            return [.. ReadAll(RefusedFolder).OrderByDescending(q => q.NextAttemptAt)];
        }
    }

    /// <summary>The single movement with this ID, wherever its outcome is, or null.</summary>
    public QueuedRegisterEvent? Find(Guid id)
    {
        using (_gate.EnterScope())
        {
            // Checked in outcome order so a settled copy wins over a leftover waiting one with the
            // same ID.
            return Read(Path(SentFolder, id)) ?? Read(Path(RefusedFolder, id)) ?? Read(Path(WaitingFolder, id));
        }
    }

    /// <summary>
    /// The register's last state from GT's site, or null if none has been kept.
    /// </summary>
    public SiteRegisterState? ReadState()
    {
        using (_gate.EnterScope())
        {
            // In memory the state lives under a key built from an empty folder, sharing the
            // dictionary with the queue.
            var state = System.IO.Path.Combine(Folder ?? string.Empty, StateFile);
            var text = ReadText(state);
            if (text is null)
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<SiteRegisterState>(text, Json);
            }
            catch (JsonException)
            {
                // A state file that no longer parses is moved to the damaged folder and treated as
                // absent rather than failing every read.
                SetAside(state);
                return null;
            }
        }
    }

    /// <summary>Keep the register's last state from GT's site.</summary>
    public void WriteState(SiteRegisterState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        using (_gate.EnterScope())
        {
            WriteText(System.IO.Path.Combine(Folder ?? string.Empty, StateFile), JsonSerializer.Serialize(state, Json));
        }
        Raise();
    }

    private string Path(string folder, Guid id) => System.IO.Path.Combine(Folder ?? string.Empty, folder, id.ToString("D") + ".json");

    private void Write(string path, QueuedRegisterEvent queued) => WriteText(path, JsonSerializer.Serialize(queued, Json));

    private void WriteText(string path, string json)
    {
        if (_memory is not null)
        {
            _memory[path] = json;
            return;
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Written whole to a staging file, then moved over - a power cut leaves the old file or the new one,
        // never half of one.
        var staging = path + ".tmp";
        File.WriteAllText(staging, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // Moving over the target replaces it in one step, so a reader sees the old contents or the
        // new, never a partial write.
        File.Move(staging, path, overwrite: true);
    }

    private void Delete(string path)
    {
        if (_memory is not null)
        {
            _memory.Remove(path);
            return;
        }
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private bool Exists(string path) => _memory is null ? File.Exists(path) : _memory.ContainsKey(path);

    private string? ReadText(string path)
    {
        if (_memory is not null)
        {
            return _memory.TryGetValue(path, out var found) ? found : null;
        }
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    private QueuedRegisterEvent? Read(string path)
    {
        var text = ReadText(path);
        if (text is null)
        {
            return null;
        }
        try
        {
            // A file holding the JSON literal null is handled like broken syntax.
            var queued = JsonSerializer.Deserialize<QueuedRegisterEvent>(text, Json) ?? throw new JsonException("Empty queue file.");
            // A file that parses but holds half a movement is as damaged as broken syntax.
            if (queued.Event.Problem() is not null)
            {
                throw new JsonException("Not a whole event.");
            }
            return queued;
        }
        catch (JsonException)
        {
            // Reading has a side effect: a damaged file is moved out so later reads and listings
            // skip it; in memory it is simply dropped.
            SetAside(path);
            return null;
        }
    }

    private IEnumerable<QueuedRegisterEvent> ReadAll(string folder)
    {
        var inFolder = _memory is not null
            ? _memory.Keys.Where(k => System.IO.Path.GetDirectoryName(k) == System.IO.Path.Combine(Folder ?? string.Empty, folder)).ToArray()
            : Directory.Exists(System.IO.Path.Combine(Folder!, folder))
                ? Directory.GetFiles(System.IO.Path.Combine(Folder!, folder), "*.json")
                : [];
        // Damaged files come back as null from Read and are filtered out, so a listing never fails
        // on one bad file.
        return inFolder.Select(Read).OfType<QueuedRegisterEvent>().ToArray();
    }

    private void SetAside(string path)
    {
        if (_memory is not null)
        {
            _memory.Remove(path);
            return;
        }
        var damaged = System.IO.Path.Combine(Folder!, DamagedFolder);
        Directory.CreateDirectory(damaged);
        // A damaged file with the same name as one set aside earlier replaces it.
        File.Move(path, System.IO.Path.Combine(damaged, System.IO.Path.GetFileName(path)), overwrite: true);
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
