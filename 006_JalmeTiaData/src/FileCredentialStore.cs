using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Security;

namespace JalmeTia.Data;

/// <summary>
/// The records of who's allowed in: the PINs, the failed attempts and the terminal lock, kept in one small JSON file
/// rather than in the sales database.
/// </summary>
public sealed class FileCredentialStore(string path) : ICredentialStore
{
    public const string FileName = "pins.json";

    /// <summary>How many times saving tries the final move; the waits between grow 20, 40, 60, 80ms. Five tries, then the error goes to the caller.</summary>
    internal const int MoveAttempts = 5;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string FilePath { get; } = path;

    /// <summary>Same folder, same name -- from whichever data folder has been decided on elsewhere.</summary>
    public static FileCredentialStore In(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        return new FileCredentialStore(System.IO.Path.Combine(dataFolder, FileName));
    }

    public CredentialState Load()
    {
        string text;
        try
        {
            // A missing file means nothing has been set up yet, and it reads as the empty state
            // rather than as an error.
            if (!File.Exists(FilePath)) return CredentialState.Empty;

            // Opened with every share mode, so another reader or a save swapping the file in doesn't make this read fail.
            using var source = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var stream = new StreamReader(source);
            text = stream.ReadToEnd();
        }
        catch (FileNotFoundException) { return CredentialState.Empty; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new CredentialStoreException(e.Message, e); }
        try
        {
            // A file holding the JSON literal null deserializes to null, and that is treated as
            // empty rather than as a blank state.
            var from = JsonSerializer.Deserialize<StoredFile>(text, Json) ?? throw new CredentialStoreException("the file is empty");
            // Only version 1 is accepted; a file with any other number is refused whole rather
            // than read in part.
            if (from.Version != 1) throw new CredentialStoreException("the file is from another version");

            // OfType<string> drops an absent admin PIN, so a store with no admin still checks
            // every cashier PIN.
            var all = new[] { from.AdminPin }.Concat(from.Cashiers.Select(c => c.Pin)).OfType<string>().ToArray();
            // Each PIN is parsed only to fail early. A format this build can't read stops the
            // whole load and is never handed on.
            foreach (var code in all) PinHash.Parse(code);                                     // every stored PIN is one this build recognizes

            var admin = from.AdminPin;
            var cashiers = new List<CashierAccount>();
            cashiers.AddRange(from.Cashiers.Select(c => new CashierAccount(c.Id, c.Name, c.Pin, c.Active)));
            var cashierSet = cashiers.AsReadOnly();
            var attempts = from.Attempts.ToDictionary(a => a.Key, a => new LockoutState(a.Value.Failures, a.Value.LastFailure));
            // A lock exists only when LockedAt is present; its other two fields are read only in
            // that case.
            var locked = from.LockedAt is { } at ? new TerminalLock(at, from.LockWrongPins, from.LockWithin) : null;
            var clashes = new List<PinClash>();
            // Clash and damaged-PIN lists may be missing from the file and are read as empty
            // lists.
            clashes.AddRange((from.PinClashes ?? []).Select(c =>
                new PinClash([.. c.UserIds], [.. c.PinMarks])));
            var clashSet = clashes.AsReadOnly();
            var damaged = new List<DamagedPin>();
            damaged.AddRange((from.DamagedPins ?? []).Select(d => new DamagedPin(d.UserId, d.PinMark)));
            var damagedSet = damaged.AsReadOnly();
            // An empty list of sign-in failures loads as null, matching Save, which writes nothing
            // for an empty list.
            IReadOnlyList<DateTimeOffset>? signInFailures = from.SignInFailures is { Count: > 0 } failures ? [.. failures] : null;
            return new CredentialState(admin, cashierSet, attempts, locked, clashSet, damagedSet, signInFailures);
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException
                                  or ArgumentException or NullReferenceException)
        { throw new CredentialStoreException("the file is damaged", e); }
    }

    public void Save(CredentialState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var stored = new StoredFile
        {
            Version = 1,
            AdminPin = state.AdminPin,
            Cashiers = [.. state.Cashiers.Select(c => new StoredCashier { Id = c.Id, Name = c.Name, Pin = c.Pin, Active = c.Active })],
            Attempts = state.Attempts.ToDictionary(a => a.Key, a => new StoredAttempts { Failures = a.Value.Failures, LastFailure = a.Value.LastFailure }),
            LockedAt = state.Lock?.At,
            LockWrongPins = state.Lock?.WrongPins ?? 0,
            LockWithin = state.Lock?.Within,
            SignInFailures = state.SignInFailures is { Count: > 0 } signIn ? [.. signIn] : null,
            PinClashes = state.Clashes is { Count: > 0 } clashes
                ? [.. clashes.Select(static c => new StoredClash { UserIds = [.. c.UserIds], PinMarks = [.. c.PinMarks] })]
                : null,
            DamagedPins = state.DamagedNoted is { Count: > 0 } damaged
                ? [.. damaged.Select(static d => new StoredDamaged { UserId = d.UserId, PinMark = d.PinMark })]
                : null,
        };

        // Temp file in the same folder, flush, then swap it over the real one in a single rename: the app can close mid-write anywhere
        // and the file is either the old one or the new one, never half of each.
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath))!;
        Directory.CreateDirectory(folder);
        // The GUID keeps two saves from ever sharing a temp file, and the leading dot hides it on
        // Unix.
        var temp = System.IO.Path.Combine(folder, $".{System.IO.Path.GetFileName(FilePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The file is limited to owner-only access before any PIN data is written to it.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                JsonSerializer.Serialize(stream, stored, Json);
                // Flush(true) pushes the bytes to disk before the rename, so the swap can't expose
                // a file whose data never reached disk.
                stream.Flush(true);
            }
            MoveOver(temp, FilePath);
        }
        finally
        {
            // The temp file is left only when the move failed, and it is removed here so failed
            // saves don't pile up.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Moves the temp file over the real one, retrying while something else briefly holds the target.</summary>
    private static void MoveOver(string temp, string target)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The same-folder move with overwrite swaps the real file in one step.
                File.Move(temp, target, true);
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < MoveAttempts)
            {
                // The waits are 20, 40, 60 and 80ms, about 200ms in all before the final try.
                Thread.Sleep(20 * attempt);
            }
        }
    }

    private sealed class StoredFile
    {
        public int Version { get; set; }
        public string? AdminPin { get; set; }
        public DateTimeOffset? LockedAt { get; set; }
        public int LockWrongPins { get; set; }
        public TimeSpan? LockWithin { get; set; }
        public List<DateTimeOffset>? SignInFailures { get; set; }
        public List<StoredClash>? PinClashes { get; set; }
        public List<StoredDamaged>? DamagedPins { get; set; }
        public List<StoredCashier> Cashiers { get; set; } = [];
        public Dictionary<string, StoredAttempts> Attempts { get; set; } = [];
    }

    private sealed class StoredDamaged
    {
        public string UserId { get; set; } = string.Empty;
        public string PinMark { get; set; } = string.Empty;
    }

    private sealed class StoredClash
    {
        public List<string> UserIds { get; set; } = [];
        public List<string> PinMarks { get; set; } = [];
    }

    private sealed class StoredCashier
    {
        public bool Active { get; set; }
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Pin { get; set; } = string.Empty;
    }

    private sealed class StoredAttempts
    {
        public int Failures { get; set; }
        public DateTimeOffset? LastFailure { get; set; }
    }
}
