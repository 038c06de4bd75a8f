using System.Globalization;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;

namespace JalmeTia.Data.Sqlite;

/// <summary>In-process peer over a local database: the trusted path, clock skew and all.</summary>
public sealed class DatabasePeer(PosDatabase db, string? admitAs = null, InProcessPairing? pairing = null, Func<byte[]?>? companyKey = null)
    : ISyncPeer, ICompanyKeySource
{
    /// <summary>
    /// The company key is handed over only when the callback supplies one; with no callback or a
    /// null result this throws.
    /// </summary>
    public byte[] CompanyKey()
        => companyKey?.Invoke() is { } key ? key
            : throw new InvalidOperationException("This register has no company data key it can hand over.");

    public Admission Admit(AdmissionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Given a name, the request is admitted straight away on this register's own list, with no
        // operator step.
        if (admitAs is not null)
            return new SqliteRegisterListRepository(db).Admit(request, request.PairingCode, admitAs, db.Clock());

        // A reply already given for this key is handed back; otherwise the request is left
        // waiting for the operator on this register.
        if (pairing?.TakeReply(request.PublicKey) is { } waiting)
            return waiting;
        // The request is queued and this call still throws; the caller is expected to ask again
        // after the operator adds the computer.
        pairing?.Ask(request);
        throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
            $"Register {db.Station} hasn't added this computer yet. There: Settings > Registers > Add a register, and type the pairing code {request.PairingCode}."));
    }

    public int Register => db.Station;
    public VersionAdvert Hello() => db.Advert;

    /// <summary>
    /// The peer's generation is passed along with the high-water marks, so entries are chosen
    /// against the generation the caller has.
    /// </summary>
    public IReadOnlyList<LogEntry> EntriesAfter(IReadOnlyDictionary<int, long> theirHighWater, int limit, int theirGeneration) =>
        db.EntriesAfter(theirHighWater, limit, theirGeneration);

    public long CountAfter(IReadOnlyDictionary<int, long> theirHighWater, int theirGeneration) =>
        db.CountAfter(theirHighWater, theirGeneration);
}

/// <summary>What a pull's progress callback reports at safe points (see <see cref="SyncService"/>).</summary>
/// <param name="From">The peer being pulled from.</param>
/// <param name="Received">Entries received from it so far this pull.</param>
/// <param name="Waiting">How many it has that nothing has received yet, as of when the pull started.</param>
public sealed record SyncProgress(
    int From,
    long Received,
    long Waiting)
{
    /// <summary>The kinds of entry among what has arrived, in the shop's words; empty when none are named.</summary>
    public IReadOnlyList<string> Kinds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// What a pull did.
/// </summary>
/// <param name="From">The peer the entries came from.</param>
/// <param name="Applied">Entries that landed: new to it, or already there with the same meaning.</param>
/// <param name="CaughtUp">True when it finished emptier than it began: nothing more was waiting.</param>
public sealed record PullResult(
    int From,
    long Applied,
    bool CaughtUp)
{
    /// <summary>Entries that did not land because they cannot be taken in.</summary>
    public long Refused { get; init; }

    /// <summary>Entries set aside rather than answered for, coming from an author not trusted here.</summary>
    public long Untrusted { get; init; }

    /// <summary>What was refused and will never be taken here.</summary>
    public IReadOnlyList<RefusedEntry> RefusedForGood { get; init; } = Array.Empty<RefusedEntry>();

    /// <summary>Invoices taken <em>twice</em>: two registers both numbered an invoice the same.</summary>
    public IReadOnlyList<RefusedEntry> InvoicesTwice { get; init; } = Array.Empty<RefusedEntry>();

    /// <summary>Numbers reached independently by more than one register.</summary>
    public IReadOnlyList<NumberCollision> Collisions { get; init; } = Array.Empty<NumberCollision>();

    /// <summary>Entries whose logical clock jumped ahead.</summary>
    public IReadOnlyList<LamportJump> LamportJumps { get; init; } = Array.Empty<LamportJump>();

    /// <summary>Set only when an invoice's number was typed by a person here and a different invoice has taken it since.</summary>
    public string? NumberTaken { get; init; }

    /// <summary>The restore flag the pull carried, if any.</summary>
    public LogEntry? RestoreFlag { get; init; }
}
