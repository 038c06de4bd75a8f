using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Diagnostics;

namespace JalmeTia.Core.Security;

/// <summary>
/// The applied <see cref="ISecretProtector"/>: it holds the company data key wrapped for this machine and
/// seals the shop's secrets under a key derived from it, keeping retired keys only to open what was sealed
/// under them.
/// </summary>
/// <remarks>
/// Thread-safe: one keyring is shared by everything a register loads and saves.
/// </remarks>
public sealed class CompanyKeyring : ISecretProtector
{
    /// <summary>The secrets key's length: 256 bits, what the seal asks for.</summary>
    public const int KeyBytes = 32;

    /// <summary>What a secret sealed in the older form is prefixed with — a form that names no key.</summary>
    /// <remarks>"sk:v1:", then base64 of nonce || AES-256-GCM output || tag. Such a secret keeps opening under
    /// any key this keyring holds, and is re-sealed under "sk:v2:" by <see cref="Reseal"/>.</remarks>
    public const string SecretTag = "sk:v1:";

    /// <summary>What a secret sealed under a register key is prefixed with — "sk:v2:", then the holding
    /// register key's id and ':', then the body.</summary>
    public const string SecretTagV2 = "sk:v2:";

    /// <summary>How many hex digits of a register key's id a secret names — the same 8-byte id a backup's id line carries.</summary>
    public const int KeyIdLength = 16;

    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly IKeyWrapper _wrapper;
    private readonly ActivityLog? _log;
    private readonly Lock _gate = new();
    // Where the key is kept; replaced by Attach.
    private ICompanyDataKeyStore _store;

    private byte[]? _dataKey;
    private byte[]? _secretsKey;
    private string? _keyId;
    // Retired keys this register could open, held only so a secret sealed under one is still opened.
    private readonly List<HeldKey> _retired = [];

    // The state last loaded; reset to null by Forget, and left null while the key would not open.
    private CompanyKeyState? _state;

    // The note to the log that the key would not open is said once per spell of it; a spell that
    // ends — the key opens again — asks to be said next time.
    private bool _notOpenedSaid;

    /// <summary>The keyring a register uses; <paramref name="store"/> is that register's own place for the key.</summary>
    public CompanyKeyring(IKeyWrapper wrapper, ICompanyDataKeyStore store, ActivityLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(wrapper);
        ArgumentNullException.ThrowIfNull(store);
        _wrapper = wrapper;
        _store = store;
        _log = log;
    }

    /// <summary>The Info string everything that derives the company data key into the secrets key encodes — this, and nothing else.</summary>
    public static ReadOnlySpan<byte> SecretsInfo => ProtocolLabels.Secrets;

    /// <summary>The wrapping this keyring holds and opens the company data key by — the same one a safe is opened by.</summary>
    public IKeyWrapper Wrapper => _wrapper;

    /// <summary>Where the company data key stands on this machine, loaded from the store if not yet known.</summary>
    public CompanyKeyState State
    {
        get
        {
            using var _ = _gate.EnterScope();
            return Load();
        }
    }

    /// <summary>The id of the held company data key — the hex id a backup of this company is sealed under — or null with none held.</summary>
    public string? KeyId
    {
        get
        {
            using var _ = _gate.EnterScope();
            // Load runs first, so an id is returned only for a key that actually opened.
            return Load() == CompanyKeyState.Ready ? _keyId : null;
        }
    }

    /// <summary>
    /// The ids of retired company data keys the register holds only to open a secret sealed under one. Only ids are
    /// listed: the keys themselves never leave the memory.
    /// </summary>
    public IReadOnlyList<string> RetiredKeyIds
    {
        get
        {
            using var _ = _gate.EnterScope();
            Load();
            var ids = new List<string>();
            // Only ids are copied out, under the lock, so callers never see the mutable list.
            foreach (var r in _retired) ids.Add(r.Id);
            return ids;
        }
    }

    /// <summary>True when <paramref name="secrets"/> is a keyring and the company data key on this register could not be opened just now (as opposed to one that holds none here at all).</summary>
    public static bool NotOpenedJustNow(ISecretProtector? secrets)
        => secrets is CompanyKeyring keyring && keyring.State == CompanyKeyState.CouldNotOpen;

    /// <summary>
    /// True when <paramref name="secrets"/> is a keyring whose company data key could not be opened just now, or when
    /// <paramref name="stored"/> is sealed and this register keeps retired keys it could not open just now, and the seal
    /// names none or one of those. False for anything else, including a register with no keyring at all.
    /// </summary>
    public static bool NotOpenedJustNow(ISecretProtector? secrets, string? stored)
    {
        if (secrets is not CompanyKeyring keyring) return false;
        if (keyring.State == CompanyKeyState.CouldNotOpen) return true;
        if (!IsSealed(stored)) return false;
        var retired = keyring.RetiredNotOpened;
        // A v1 seal names no key, so any retired key that would not open might be the one it
        // needs.
        return retired.Count > 0 && (SealedUnder(stored) is not { } named || retired.Contains(named));
    }

    /// <summary>
    /// After a restore, marks the key records in <paramref name="store"/> that name no computer — the held key's and
    /// each retired one's — with an all-zero computer id. True when anything was rewritten; false when the store holds
    /// nothing, or every record already names a computer.
    /// </summary>
    public static bool MarkRestoredFromElsewhere(ICompanyDataKeyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var said = false;

        var current = store.Load();
        if (!string.IsNullOrEmpty(current))
        {
            _ = KeyHome.Record(current, out var headedBy);
            if (headedBy == null)
            {
                // Sixteen zero hex digits mark a record as stamped but naming no real computer.
                store.Save(KeyHome.Stamp(current, "0000000000000000"));
                said = true;
            }
        }
        var retiredJson = store.LoadRetired();
        if (!string.IsNullOrEmpty(retiredJson))
        {
            try
            {
                var read = JsonSerializer.Deserialize<List<RetiredEntry>>(retiredJson) ?? [];
                var goneOf = read.Select(entry =>
                {
                    // Entries with no wrapped text are passed through untouched.
                    if (entry is not { Wrapped.Length: > 0 }) return entry;
                    _ = KeyHome.Record(entry.Wrapped, out var by);
                    return by != null ? entry : entry with { Wrapped = KeyHome.Stamp(entry.Wrapped, "0000000000000000") };
                }).ToList();
                // Records are compared by value, so the store is rewritten only when some entry
                // gained a stamp.
                if (!goneOf.SequenceEqual(read))
                {
                    store.SaveRetired(JsonSerializer.Serialize(goneOf));
                    said = true;
                }
            }
            catch (JsonException)
            {
                // unreadable — what is stored is left as it is
            }
        }
        return said;
    }

    /// <summary>The id a company data key has — exactly what names a key's holder on a backup.</summary>
    public static string IdOf(ReadOnlySpan<byte> dataKey) => BackupKeys.KeyId(dataKey);

    /// <summary>Attaches the place the company data key is read and written at, dropping the key this keyring held or remembered of its old place, so the new one is read afresh.</summary>
    public void Attach(ICompanyDataKeyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var _ = _gate.EnterScope();
        _store = store;
        Forget();
    }

    /// <summary>Drops what this keyring remembers of its place for the key and reads it afresh.</summary>
    public void Reload()
    {
        using var _ = _gate.EnterScope();
        Forget();
        Load();
    }

    /// <summary>The secrets key a company data key is expanded into for sealing: HKDF-SHA256 of it under the <see cref="ProtocolLabels.Secrets"/> label, 32 bytes — the only place that expansion of it happens.</summary>
    public static byte[] DeriveSecretsKey(ReadOnlySpan<byte> dataKey)
    {
        CheckKey(dataKey);
        // The HKDF call uses an empty salt and only the secrets label, so the same data key always
        // gives the same secrets key.
        var secretsKey = new byte[KeyBytes];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, dataKey, secretsKey, ReadOnlySpan<byte>.Empty,
            SecretsInfo);
        return secretsKey;
    }

    // The key is copied out for the seal and the copy zeroed the moment the seal is done with it.
    /// <summary>Seals a plaintext under the held company data key — a fresh nonce, "sk:v2:" plus the holding key's id and ':' plus base64 of nonce || output || tag — making the key first when none is held. Throws <see cref="KeyNotOpenedException"/> when the key is held but would not open right now.</summary>
    public string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        byte[] dataKey;
        string keyId;
        using (_gate.EnterScope())
        {
            // The secrets key is cloned under the lock so that a concurrent Forget, which zeroes
            // the held arrays, cannot wipe it in the middle of a seal. The gate is held only while
            // the key is copied.
            dataKey = (byte[])EnsureKey("a secret was saved").Clone();
            keyId = _keyId!;
        }
        try
        {
            return SealV2(dataKey, keyId, plaintext, RandomNumberGenerator.GetBytes(NonceBytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>Opens a sealed secret under the company data key this keyring holds, then each retired key it holds, or null when it is not sealed or none opens it.</summary>
    /// <remarks>
    /// A seal under "sk:v2:" is opened only under the key whose id it names. A seal under "sk:v1:" names no key and is
    /// tried against every key held, the current one first; the first that opens it wins.
    /// </remarks>
    public string? Unprotect(string? stored)
    {
        if (!IsSealed(stored)) return null;
        var named = SealedUnder(stored);
        // Candidate keys in this keyring, its own first.
        var candidates = new List<(string? Id, byte[] SecretsKey)>();
        using (_gate.EnterScope())
        {
            // A v2 seal naming another id skips the current key entirely. A v1 seal (named is
            // null) tries every key, current first.
            if (Load() == CompanyKeyState.Ready && (named is null || named == _keyId))
                candidates.Add((_keyId, (byte[])_secretsKey!.Clone()));
            foreach (var held in _retired)
                if (named is null || named == held.Id)
                    candidates.Add((held.Id, (byte[])held.SecretsKey.Clone()));
        }
        try
        {
            foreach (var (id, secretsKey) in candidates)
            {
                // A v1 seal is opened with a null id so that Open checks for the v1 prefix. A v2
                // seal passes the candidate's own id, so the authenticated prefix must match that
                // key exactly.
                var plaintext = Open(secretsKey, named is null ? null : id, stored!);
                if (plaintext is not null) return plaintext;
            }
            return null;
        }
        finally
        {
            // Each candidate holds a clone, zeroed here whether or not one opened the seal; the
            // keyring's own arrays are never handed out.
            foreach (var (_, secretsKey) in candidates) CryptographicOperations.ZeroMemory(secretsKey);
        }
    }

    /// <summary>True when the stored string carries the seal — the "sk:v1:" form or the "sk:v2:" one naming the key.</summary>
    public static bool IsSealed(string? stored) => BodyStart(stored) >= 0;

    /// <summary>The id a secret sealed under "sk:v2:" names — sixteen lowercase hex digits — or null where the seal is the older form (which names no key), is not a seal at all, or names one that is malformed.</summary>
    public static string? SealedUnder(string? stored)
    {
        // The string must hold the prefix, 16 id characters and a ':' at index 22 before the id is
        // sliced out.
        if (stored is null || !stored.StartsWith(SecretTagV2, StringComparison.Ordinal)
            || stored.Length < SecretTagV2.Length + KeyIdLength + 1 || stored[SecretTagV2.Length + KeyIdLength] != ':') return null;
        var id = stored[SecretTagV2.Length..(SecretTagV2.Length + KeyIdLength)];
        // Only lowercase hex is accepted, so an id in uppercase is not a v2 seal, and BodyStart
        // reports such a string as unsealed.
        return id.All(char.IsAsciiHexDigitLower) ? id : null;
    }

    /// <summary>Where the seal's own base64 body starts in what a secret is stored as, or -1 where it is not a seal.</summary>
    public static int BodyStart(string? stored) => stored is null ? -1
        : stored.StartsWith(SecretTag, StringComparison.Ordinal) ? SecretTag.Length
        : SealedUnder(stored) is not null ? SecretTagV2.Length + KeyIdLength + 1
        : -1;

    /// <summary>True when the secret is sealed under "sk:v2:" naming the key this keyring holds now.</summary>
    public bool IsUnderCurrentKey(string? stored) => SealedUnder(stored) is { } named && named == KeyId;

    /// <summary>
    /// Re-seals one secret under the key this keyring holds now: unchanged when it is
    /// <see cref="IsUnderCurrentKey">under it already</see>, or null where it cannot be opened here at all.
    /// </summary>
    public string? Reseal(string stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        // A secret already under the current key is returned as it is, with no fresh nonce and no
        // write.
        if (IsUnderCurrentKey(stored)) return stored;
        // Anything that opens is sealed again as v2 under the current key; a v1 secret under the
        // current key is therefore still re-sealed.
        return Unprotect(stored) is { } plaintext ? Protect(plaintext) : null;
    }

    /// <summary>
    /// Creates the company data key when a company is being activated here. True when it made one; false when one
    /// was ready already.
    /// </summary>
    public bool CreateAtActivation()
    {
        using var _ = _gate.EnterScope();
        if (Load() == CompanyKeyState.Ready) return false;
        EnsureKey("the shop was activated");
        return true;
    }

    /// <summary>
    /// A copy of the company data key for a backup — made now when none is held — or null when the key held here
    /// could not be opened just now or is another computer's.
    /// </summary>
    public byte[]? ExportCompanyDataKeyForBackup()
    {
        using var _ = _gate.EnterScope();
        var state = Load();
        // Unreadable returns null here rather than letting EnsureKey replace another computer's
        // key just for a backup. None still makes a key.
        if (state is CompanyKeyState.CouldNotOpen or CompanyKeyState.Unreadable) return null;
        EnsureKey("a backup needed it");
        // A clone is returned; the caller owns it and should zero it.
        return (byte[])_dataKey!.Clone();
    }

    /// <summary>
    /// Takes a company data key from a restore and keeps it in place of the one stored, wrapped by this machine.
    /// </summary>
    public void ImportCompanyDataKey(ReadOnlySpan<byte> dataKey)
    {
        CheckKey(dataKey);
        using var _ = _gate.EnterScope();
        // Forget runs after the save so the old key's arrays are zeroed and the imported key is
        // read back through the unwrap.
        _store.Save(Wrapped(dataKey));
        Forget();
        Load();
        _log?.Write("Security", "company data key imported and wrapped for this register (id " + _keyId + ")");
    }

    /// <summary>
    /// Takes a new company key another register rolled and keeps it as this company's key, wrapped by
    /// this machine, and returns its id.
    /// </summary>
    /// <remarks>
    /// The key held before it is added to the retired keys rather than dropped, so every secret sealed
    /// under it still opens until it is re-sealed.
    /// </remarks>
    public string TakeRolledKey(ReadOnlySpan<byte> dataKey)
    {
        CheckKey(dataKey);
        using var _ = _gate.EnterScope();
        var state = Load();
        // A key held here that cannot be opened right now refuses the roll.
        if (state == CompanyKeyState.CouldNotOpen)
            throw new KeyNotOpenedException("The key to the shop's private data could not be opened on this computer just now, so this was not saved. No new key was made. Try again in a moment; if it still says this, close the program and restart the computer.");
        var idOf = IdOf(dataKey);
        // Retiring happens only when the incoming key differs; taking the same key again just
        // re-wraps it without adding a retired entry.
        if (state == CompanyKeyState.Ready && _keyId != idOf)
        {
            // Keep the key before it.
            var retired = ReadRetired();
            // Checking for the id first keeps a repeated roll from listing the same retired key
            // twice.
            if (!retired.Any(r => r.Id == _keyId))
            {
                retired.Add(new RetiredEntry(_keyId!, Wrapped(_dataKey!)));
                _store.SaveRetired(JsonSerializer.Serialize(retired));
            }
        }
        // The new key is saved after the retired record, so the old key is already recorded as
        // retired before the new one replaces it in the store.
        _store.Save(Wrapped(dataKey));
        Forget();
        Load();
        _log?.Write("Security", "company data key id " + idOf + " taken and wrapped for this register; the key before it is kept only until everything sealed under it is re-sealed");
        return idOf;
    }

    /// <summary>
    /// Plans a roll to a fresh key: its id, the id of the key held now, the fresh key wrapped for this machine,
    /// and the retired keys' record with the key held now added to it. Nothing is stored.
    /// </summary>
    public KeyRollPlan PlanRoll()
    {
        using var _ = _gate.EnterScope();
        if (Load() != CompanyKeyState.Ready)
            throw new InvalidOperationException("This register holds no company data key it can open, so it cannot roll it.");
        var fresh = RandomNumberGenerator.GetBytes(KeyBytes);
        try
        {
            // The record is built from the stored list, not from _retired, so entries that would
            // not open here are carried forward too.
            var retained = ReadRetired();
            if (!retained.Any(r => r.Id == _keyId))
                retained.Add(new RetiredEntry(_keyId!, Wrapped(_dataKey!)));
            // Only the wrapped forms and ids leave this method; the raw fresh key is zeroed in the
            // finally block.
            return new KeyRollPlan(IdOf(fresh), _keyId!, Wrapped(fresh), JsonSerializer.Serialize(retained));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fresh);
        }
    }

    /// <summary>
    /// Forgets the retired keys this register could open and drops the records of those sealed on another computer;
    /// records sealed on this computer that would not open just now are kept and tried again at the next start.
    /// </summary>
    public void ForgetRetired()
    {
        using var _ = _gate.EnterScope();
        Load();
        var stored = _store.LoadRetired();
        if (_retired.Count == 0 && string.IsNullOrEmpty(stored)) return;
        var dropped = string.Join(", ", _retired.Select(r => r.Id));
        var remaining = ReadRetired()
            .Where(entry => !_retired.Any(r => r.Id == entry.Id) && entry.Id != _keyId
                && !AnotherComputers(entry.Wrapped))
            .ToList();
        // Null is saved when nothing remains, clearing the record rather than storing an empty
        // list.
        _store.SaveRetired(remaining.Count == 0 ? null : JsonSerializer.Serialize(remaining));
        // Reloading after the save zeroes the dropped keys from memory.
        Forget();
        Load();
        if (dropped.Length > 0)
            _log?.Write("Security", $"retired company data key{(dropped.Contains(',', StringComparison.Ordinal) ? "s" : string.Empty)} forgotten on this register ({dropped})");
        if (remaining.Count > 0)
            _log?.Write("Security", $"retired company data key{(remaining.Count > 1 ? "s" : string.Empty)} kept on this register ({string.Join(", ", remaining.Select(e => e.Id))}): " + "sealed on this computer and not opened just now, so nothing under it could be re-sealed - tried again at the next start");
    }

    /// <summary>The ids of retired keys recorded on this computer that it could not open just now — neither held, nor the current key, nor another computer's.</summary>
    public IReadOnlyList<string> RetiredNotOpened
    {
        get
        {
            using var _ = _gate.EnterScope();
            Load();
            var ids = new List<string>();
            foreach (var entry in ReadRetired())
            {
                if (_retired.Any(r => r.Id == entry.Id) || entry.Id == _keyId) continue;
                if (AnotherComputers(entry.Wrapped)) continue;
                ids.Add(entry.Id);
            }
            return ids;
        }
    }

    /// <summary>Seals bytes with AES-256-GCM under the given "sk:v1:" nonce: base64 of nonce || output || tag, with "sk:v1:" bound as authenticated data.</summary>
    /// <remarks>Exposed with the explicit nonce so the format and the round trip are checked without any randomness.</remarks>
    internal static string Seal(ReadOnlySpan<byte> secretsKey, string plaintext, ReadOnlySpan<byte> nonce) => SealTagged(secretsKey, SecretTag, plaintext, nonce);

    /// <summary>Seals under "sk:v2:" and the holding key's id, bound as authenticated data, so a secret names the exact key it is sealed under.</summary>
    internal static string SealV2(ReadOnlySpan<byte> secretsKey, string keyId, string plaintext, ReadOnlySpan<byte> nonce) => SealTagged(secretsKey, SecretTagV2 + keyId + ':', plaintext, nonce);

    private static string SealTagged(ReadOnlySpan<byte> secretsKey, string tag, string plaintext, ReadOnlySpan<byte> nonce)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // The layout is 12 nonce bytes, then the ciphertext the same length as the UTF-8
        // plaintext, then a 16-byte tag. For example, 5 bytes of text give 33 bytes of wire data
        // before base64.
        var wire = new byte[NonceBytes + plain.Length + TagBytes];
        nonce.CopyTo(wire);
        using (var gcm = new AesGcm(secretsKey, TagBytes))
            gcm.Encrypt(nonce, plain, wire.AsSpan(NonceBytes, plain.Length), wire.AsSpan(NonceBytes + plain.Length),
                Encoding.ASCII.GetBytes(tag));
        CryptographicOperations.ZeroMemory(plain);
        return tag + Convert.ToBase64String(wire);
    }

    // Opens a seal in the form `keyId` names: null for "sk:v1:", else "sk:v2:" with that id and ':'.
    // The body is nonce || aes-gcm output || tag, with the prefix bound as authenticated data. A seal
    // of another form, bad base64, a short body or one this key does not open answers null.
    private static string? Open(byte[] secretsKey, string? keyId, string stored)
    {
        var tag = keyId is null ? SecretTag : SecretTagV2 + keyId + ':';
        // The prefix is checked again here because the candidate's id builds the tag.
        if (!stored.StartsWith(tag, StringComparison.Ordinal)) return null;
        byte[] wire;
        try
        {
            wire = Convert.FromBase64String(stored[tag.Length..]);
        }
        catch (FormatException)
        {
            return null;
        }
        // A body shorter than 28 bytes cannot hold a nonce and a tag; an empty plaintext gives
        // exactly 28.
        if (wire.Length < NonceBytes + TagBytes) return null;
        var cipherLength = wire.Length - NonceBytes - TagBytes;
        var plain = new byte[cipherLength];
        try
        {
            using var gcm = new AesGcm(secretsKey, TagBytes);
            gcm.Decrypt(wire.AsSpan(0, NonceBytes), wire.AsSpan(NonceBytes, cipherLength),
                wire.AsSpan(NonceBytes + cipherLength), plain, Encoding.ASCII.GetBytes(tag));
        }
        catch (CryptographicException)
        {
            return null;
        }
        var text = Encoding.UTF8.GetString(plain);
        CryptographicOperations.ZeroMemory(plain);
        return text;
    }

    private static void CheckKey(ReadOnlySpan<byte> dataKey)
    {
        if (dataKey.Length != KeyBytes)
            throw new ArgumentException($"A company data key is {KeyBytes} bytes.", nameof(dataKey));
    }

    private sealed record HeldKey(
        string Id,
        byte[] DataKey,
        byte[] SecretsKey);

    private sealed record RetiredEntry(string Id, string Wrapped);

    private List<RetiredEntry> ReadRetired()
    {
        var json = _store.LoadRetired();
        if (string.IsNullOrEmpty(json)) return [];
        try
        {
            // Entries whose id is not 16 characters or whose wrapped text is empty are dropped as
            // they are read.
            return JsonSerializer.Deserialize<List<RetiredEntry>>(json)?
                .Where(e => e is { Id.Length: KeyIdLength, Wrapped.Length: > 0 }).ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private CompanyKeyState Load()
    {
        if (_state is { } known) return known;

        var state = CompanyKeyState.None;
        var stored = _store.Load();
        if (string.IsNullOrEmpty(stored))
        {
            state = CompanyKeyState.None;
        }
        else
        {
            var sealed_ = KeyHome.Record(stored, out var home);
            var key = _wrapper.Unwrap(KeyPurpose.CompanyDataKey, sealed_);
            if (key is { Length: KeyBytes })
            {
                Use(key);
                state = CompanyKeyState.Ready;
                // Opening again ends a spell of failures, so the next failure is logged once more.
                _notOpenedSaid = false;
            }
            else if (AnotherComputers(stored))
            {
                state = CompanyKeyState.Unreadable;
            }
            else
            {
                state = CompanyKeyState.CouldNotOpen;
                if (!_notOpenedSaid)
                {
                    _notOpenedSaid = true;
                    _log?.Write("Security",
                        "the company data key on this register could not be opened just now" + (home is null ? " (its record does not say which computer sealed it)" : string.Empty) +
                        " - it is left as it is, nothing new is made in its place, and it is tried again each time it is needed");
                }
            }
        }

        // The retired keys are held only to open what was sealed under them — unwrap the
        // ones that open here (the current key is never among them).
        foreach (var held in _retired)
        {
            // The old retired arrays are zeroed before the list is rebuilt, so earlier copies do
            // not linger in memory.
            CryptographicOperations.ZeroMemory(held.DataKey);
            CryptographicOperations.ZeroMemory(held.SecretsKey);
        }
        _retired.Clear();
        foreach (var entry in ReadRetired())
        {
            // The current key is never also held as retired, even if the record lists it, so a v2
            // seal naming it is opened only once.
            if (entry.Id == _keyId) continue;
            if (_retired.Any(r => r.Id == entry.Id)) continue;
            var unwrapped = _wrapper.Unwrap(KeyPurpose.CompanyDataKey, KeyHome.Record(entry.Wrapped, out _));
            // A retired key is held only when it unwraps to 32 bytes whose id matches the recorded
            // id; a record that unwraps to some other key is skipped.
            if (unwrapped is { Length: KeyBytes } && IdOf(unwrapped) == entry.Id)
                _retired.Add(new(entry.Id, unwrapped, DeriveSecretsKey(unwrapped)));
        }

        // A key that would not open is not cached, so every later call tries the store again;
        // None, Ready and Unreadable are cached until Forget.
        _state = state == CompanyKeyState.CouldNotOpen ? null : state;
        return state;
    }

    // True when the record names a computer and that computer is not this one.
    private bool AnotherComputers(string stored)
    {
        _ = KeyHome.Record(stored, out var home);
        // With no computer on either side, the answer is false, and the record is treated as this
        // computer's.
        return home is not null && _wrapper.Computer is { } here && home != here;
    }

    private string Wrapped(ReadOnlySpan<byte> dataKey)
        => KeyHome.Stamp(_wrapper.Wrap(KeyPurpose.CompanyDataKey, dataKey), _wrapper.Computer);

    /// <summary>
    /// Stamps the held key's record, and the records of the retired keys this register holds, with this computer.
    /// True when anything was rewritten; false when the key is not ready, nothing is stored, or the store could not be written.
    /// </summary>
    public bool MarkHome()
    {
        using var _ = _gate.EnterScope();
        string here;
        string current;
        // Nothing is stamped while the key is not ready, so a record that will not open here is
        // never claimed by this computer.
        if (Load() != CompanyKeyState.Ready || string.IsNullOrEmpty(current = _store.Load()) || _wrapper.Computer is not { } h)
            return false;
        here = h;
        try
        {
            var changed = false;
            var headed = KeyHome.Record(current, out var headedBy);
            if (headedBy != here)
            {
                _store.Save(KeyHome.Stamp(headed, here));
                changed = true;
            }
            var heldRetained = ReadRetired();
            var resaved = heldRetained.Select(e =>
            {
                var retainedWrap = KeyHome.Record(e.Wrapped, out var retainedBy);
                // Only retired records whose key actually opened here are stamped; the others keep
                // whatever computer they name.
                return retainedBy != here && _retired.Any(r => r.Id == e.Id) ? e with { Wrapped = KeyHome.Stamp(retainedWrap, here) } : e;
            }).ToList();
            if (!resaved.SequenceEqual(heldRetained))
            {
                _store.SaveRetired(JsonSerializer.Serialize(resaved));
                changed = true;
            }
            return changed;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbException)
        {
            _log?.Write("Security", "the company data key's record could not be marked with this computer just now: " + ex.Message);
            return false;
        }
    }

    private byte[] EnsureKey(string why)
    {
        var state = Load();
        if (state == CompanyKeyState.CouldNotOpen)
            // It exists and would not open just now: nothing new is made in its place.
            throw new KeyNotOpenedException("The key to the shop's private data could not be opened on this computer just now, so this was not saved. No new key was made. Try again in a moment; if it still says this, close the program and restart the computer.");
        // Only None and Unreadable reach here. With Unreadable, the stored key is overwritten, and
        // secrets sealed under it no longer open.
        if (state != CompanyKeyState.Ready)
        {
            var fresh = RandomNumberGenerator.GetBytes(KeyBytes);
            _store.Save(Wrapped(fresh));
            Forget();
            // Forget clears the cache so Load unwraps what was just saved; a fresh key that fails
            // its own round trip throws rather than being used.
            if (Load() != CompanyKeyState.Ready)
                // A key made here that does not open here either.
                throw new KeyNotOpenedException("The key to the shop's private data could not be opened on this computer just now, so this was not saved. No new key was made. Try again in a moment; if it still says this, close the program and restart the computer.");
            _log?.Write("Security", state == CompanyKeyState.Unreadable
                ? "the company data key on this register is another computer's and could not be opened here; a new one was made (" + why + ") - secrets saved before must be entered again"
                : "company data key made (" + why + "), id " + _keyId);
        }
        // After a fresh key is made and loaded, Use has set the secrets key; the caller receives
        // the secrets key, not the data key.
        return _secretsKey!;
    }

    private void Use(byte[] dataKey)
    {
        _dataKey = dataKey;
        _secretsKey = DeriveSecretsKey(dataKey);
        _keyId = IdOf(dataKey);
        // Setting _state here is redundant with Load but keeps Use self-contained.
        _state = CompanyKeyState.Ready;
    }

    /// <summary>
    /// Both keys and every retired key are zeroed before their references are dropped, and _state
    /// is cleared so the next Load reads the store.
    /// </summary>
    private void Forget()
    {
        if (_dataKey is not null) CryptographicOperations.ZeroMemory(_dataKey);
        if (_secretsKey is not null) CryptographicOperations.ZeroMemory(_secretsKey);
        foreach (var held in _retired)
        {
            CryptographicOperations.ZeroMemory(held.DataKey);
            CryptographicOperations.ZeroMemory(held.SecretsKey);
        }
        _retired.Clear();
        _dataKey = null;
        _secretsKey = null;
        _keyId = null;
        _state = null;
    }
}
