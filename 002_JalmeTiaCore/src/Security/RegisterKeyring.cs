using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using JalmeTia.Core.Diagnostics;

namespace JalmeTia.Core.Security;

/// <summary>The key this register signs its ledger with, held wrapped
/// (<see cref="IKeyWrapper"/>) in the register key store.
///
/// <para><b>Where it is kept.</b> When the platform offers a key store and has a
/// spare key, the key is held there and the store's record names it, beside its
/// public key; otherwise it is made in software, and the record is the private key
/// wrapped for <see cref="KeyPurpose.RegisterSigningKey"/>. Each record is stamped
/// with the computer that sealed it.</para>
///
/// <para><b>Shared, and kept current.</b> Every use runs under the store's own lock
/// and a lock of this instance, so two uses never read and replace the key at the
/// same moment. A key that cannot be opened just now is left as it is and tried
/// again on the next use; one sealed by another computer is replaced by a new key,
/// which must then be admitted again.</para> </summary>
public sealed class RegisterKeyring : IActivationKey, IRegisterSigner, IDisposable
{
    public const string KeyTag = "rk:v1:";
    public const string PlatformTag = "rkp:v1:";

    private readonly IKeyWrapper _wrapper;
    private readonly IRegisterKeyStore _store;
    private readonly IPlatformKeyStore _platform;
    private readonly Func<int> _station;
    private readonly ActivityLog? _log;
    private readonly Lock _gate = new();
    private ECDsa? _key;
    /// <summary>The platform's name for the held key, or null for a
    /// software one.</summary>
    private string? _platformName;
    /// <summary>The public key of the held key.</summary>
    private string? _publicKey;
    private RegisterIdentity? _identity;
    private RegisterKeyState? _state;
    /// <summary>Why the last key made was not made in the platform, if one is
    /// offered here.</summary>
    private string? _notInPlatform;
    /// <summary>Whether it has already been logged that the stored key could not
    /// be opened - so it is logged once, not on every use.</summary>
    private bool _notOpenedSaid;

    /// <param name="station">The station this computer is in the mall.</param>
    /// <param name="log">Where the signing key coming into being is recorded.
    /// Optional.</param>
    /// <param name="platform">The platform key store to use; null takes the
    /// platform's own (<see cref="PlatformKeyStores.ForThisMachine"/>).</param>
    public RegisterKeyring(IKeyWrapper wrapper,
                           IRegisterKeyStore store,
                           int station,
                           ActivityLog? log = null,
                           IPlatformKeyStore? platform = null)
        : this(wrapper, store, Fixed(station), log, platform) { }

    /// <param name="station">Asked each time the station is needed, so a station
    /// that changes later is followed.</param>
    public RegisterKeyring(IKeyWrapper wrapper,
                           IRegisterKeyStore store,
                           Func<int> station,
                           ActivityLog? log = null,
                           IPlatformKeyStore? platform = null)
    {
        ArgumentNullException.ThrowIfNull(wrapper);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(station);
        _wrapper = wrapper;
        _store = store;
        _platform = platform ?? PlatformKeyStores.ForThisMachine();
        _station = station;
        _log = log;
    }

    /// <summary>Whether the record of a key opened here is stamped with this
    /// computer when it does not name it yet (<see cref="Load"/>).</summary>
    public bool MarksHome { get; init; } = true;

    /// <summary>A station source for a number that never changes.</summary>
    private static Func<int> Fixed(int station)
    {
        // Stations start at 1; zero or a negative number is refused when the fixed source is made.
        ArgumentOutOfRangeException.ThrowIfLessThan(station, 1);
        return () => station;
    }

    /// <inheritdoc/>
    public RegisterKeyState State => Locked(Load);

    /// <summary>The platform's name for the held key, or null when the key is
    /// a software one or no key is ready.</summary>
    public string? PlatformKeyName => Locked(() => Load() == RegisterKeyState.Ready ? _platformName : null);

    /// <summary>What to tell a person when a platform key store is offered here
    /// but the held key is not in it - or null when there is nothing to say: no
    /// platform offered, no key ready, or the key is in the platform.</summary>
    public string? PlatformNotice => Locked(() =>
        !_platform.Offered || Load() != RegisterKeyState.Ready || _platformName != null
            ? null
            : "This register's key is not in the " + _platform.Name);

    /// <summary>Why the held key is not in the platform offered here, or null
    /// when there is nothing to say: no platform offered, no key ready, or the
    /// key is in the platform.</summary>
    public string? NotInPlatformReason => Locked(() =>
    {
        if (!_platform.Offered || Load() != RegisterKeyState.Ready || _platformName != null)
            return null;
        if (_notInPlatform is { } why)
            return why;
        // Nothing remembered: ask the platform for a spare and say what that
        // shows.
        var spare = _platform.TakeSpare(notThis: null, out var offersWhy);
        try
        {
            return spare == null
                ? "it was made in software, and " + offersWhy
                : $"it was made in software before this computer had a key ready in the " +
                  $"{_platform.Name}; a register is not moved - to use the {_platform.Name}, " +
                  $"this computer is set up again as a new register";
        }
        finally
        {
            spare?.Key.Dispose();
        }
    });

    /// <inheritdoc/>
    public RegisterIdentity Identity => Locked(() =>
    {
        EnsureKey("its identity was needed");
        return Current();
    });

    /// <inheritdoc/>
    public string Sign(string purpose, ReadOnlySpan<byte> message)
    {
        // Copy the bytes: a span cannot be carried into the work done under the
        // lock.
        var signed = message.ToArray();

        return Locked(() =>
        {
            EnsureKey("a signature was needed");
            return RegisterSignatures.Sign(_key!, purpose, signed);
        });
    }

    /// <summary>A certificate for the held key, made for the current station.</summary>
    public X509Certificate2 Certificate(DateTimeOffset now) => Locked(() =>
    {
        EnsureKey("a certificate was needed");
        // The certificate says whether the key is a platform one, from whether a platform name is
        // held.
        return RegisterCertificate.For(_key!, _station(), now, _platformName != null);
    });

    /// <inheritdoc/>
    public void Taken() => Locked<object?>(() =>
    {
        // Only a key held in the platform is marked used there; a software key
        // has nothing to mark.
        if (Load() == RegisterKeyState.Ready && _platformName is { } held &&
            !_platform.MarkUsed(held, out var why))
        {
            _log?.Write("Security",
                $"this register's key in the {_platform.Name} ({held}) was taken by Harbourline's site but could not be marked used: {why}");
        }
        return null;
    });

    /// <inheritdoc/>
    public RegisterIdentity LetGo(string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        return Locked(() =>
        {
            var ready = Load() == RegisterKeyState.Ready;
            // When the key is not ready, the platform name comes from the stored record, so a
            // platform key that could not be opened is still marked used and left out of the next
            // spare.
            var goingTo = ready ? _platformName : StoredPlatformName();
            // The pairing code is read before Make, because Make replaces the held key and its
            // identity.
            var pairingCode = ready
                ? Current().PairingCode
                : null;
            // A failed mark is only logged; the key is let go of regardless.
            if (goingTo != null && !_platform.MarkUsed(goingTo, out var markWhy))
                _log?.Write("Security",
                    $"this register's key in the {_platform.Name} ({goingTo}) is let go of but could not be marked used: {markWhy}");
            Make(leaving: goingTo);
            _log?.Write("Security",
                $"register signing key let go of ({why}){Where()} - this computer is now {Current()}{(
                    pairingCode == null ? "" : ", no longer " + pairingCode)}");
            return Current();
        });
    }

    /// <inheritdoc/>
    public RegisterIdentity Renew(string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        return Locked(() =>
        {
            // The old platform name is passed as the key being left, so TakeSpare does not hand
            // the same key back.
            Make(_platformName ?? StoredPlatformName());
            _log?.Write("Security", $"register signing key renewed ({why}){Where()} - this register is now {Current()} and must be admitted again");
            return Current();
        });
    }

    internal byte[] PrivateScalarForTests() => Locked(() =>
    {
        EnsureKey("a test asked");
        return _key!.ExportParameters(includePrivateParameters: true).D!;
    });

    /// <summary>
    /// The store's lock is always taken first, then the gate; keeping that order everywhere keeps
    /// two uses from waiting on each other in reverse.
    /// </summary>
    private T Locked<T>(Func<T> work)
    {
        // The store's lock keeps other processes out; the gate keeps other
        // threads of this process out.
        return _store.Exclusive(() =>
        {
            using (_gate.EnterScope()) return work();
        });
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only the gate is taken here, not the store's lock, so disposing does not wait on other
        // processes.
        using (_gate.EnterScope()) Forget();
    }

    /// <summary>Reads the key from the store into memory and keeps it for later
    /// uses, until <see cref="Forget"/>. A key that could not be opened just now
    /// is not remembered, so it is tried again on the next use.</summary>
    private RegisterKeyState Load()
    {
        // A remembered state is returned as is until Forget clears it; only Ready, None and
        // Unreadable are remembered.
        if (_state is { } have) return have;

        var record = _store.Load();
        // An empty or missing record means no key yet; EnsureKey then makes one.
        if (string.IsNullOrEmpty(record))
            return (_state = RegisterKeyState.None).Value;

        // The record may name the computer that sealed it.
        var wrapped = KeyHome.Record(record, out var home);
        if (wrapped.StartsWith(PlatformTag, StringComparison.Ordinal))
        {
            // A key held in the platform: opened by its name and checked against
            // the public key recorded beside it.
            if (OpenPlatform(wrapped.Substring(PlatformTag.Length)) is { } platform)
            {
                Use(platform.Key, platform.Name);
                KeepUsed(platform.Name);
            }
        }
        else if (wrapped.StartsWith(KeyTag, StringComparison.Ordinal))
        {
            // A software key, wrapped for register signing.
            if (_wrapper.Unwrap(KeyPurpose.RegisterSigningKey, wrapped.Substring(KeyTag.Length)) is { } pkcs8)
                if (Import(pkcs8) is { } imported)
                    Use(imported, null);
        }

        // Use sets the state to Ready, so this is true only when one of the branches above opened
        // the key.
        if (_state == RegisterKeyState.Ready)
        {
            _notOpenedSaid = false;
            MarkHome(wrapped, home);
            return RegisterKeyState.Ready;
        }

        // Not opened. A record sealed by another computer cannot be read here;
        // anything else is left as it is and tried again.
        if (home != null && _wrapper.Computer is { } mine && home != mine)
            return (_state = RegisterKeyState.Unreadable).Value;

        // Logged once per run of failures; a later successful load resets the flag, so a new run
        // of failures is logged again.
        if (!_notOpenedSaid)
        {
            _notOpenedSaid = true;
            _log?.Write("Security",
                "the register signing key on this register could not be opened just now" +
                (home == null ? " (its record does not say which computer sealed it)" : "") +
                " - it is left as it is, nothing new is made in its place, and it is tried again each time it is needed");
        }

        // CouldNotOpen is returned but not stored in _state, so the next use reads the store
        // again.
        return RegisterKeyState.CouldNotOpen;
    }

    /// <summary>Stamps the key record with this computer when it does not name
    /// it yet.</summary>
    private void MarkHome(string record, string? home)
    {
        // Nothing is saved when stamping is off, when this computer has no name, or when the
        // record already names it.
        if (!MarksHome || _wrapper.Computer is not { } mine || home == mine) return;

        try
        {
            _store.Save(KeyHome.Stamp(record, mine));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Data.Common.DbException)
        {
            // The key is in use already; the record is stamped on a later load.
            _log?.Write("Security",
                "this register's key record could not be marked with this computer just now: " + ex.Message);
        }
    }

    /// <summary>The platform's name for the key in the store's record, or null
    /// for a software key or no record.</summary>
    private string? StoredPlatformName()
    {
        var record = _store.Load();
        if (record is not { Length: > 0 }) return null;
        var wrapped = KeyHome.Record(record, out _);
        // The name ends at the first '|'; an end at or before the tag's length means no '|' or an
        // empty name, and gives null.
        var end = wrapped.IndexOf('|', StringComparison.Ordinal);
        return !wrapped.StartsWith(PlatformTag, StringComparison.Ordinal)
            || end <= PlatformTag.Length
                ? null
                : wrapped[PlatformTag.Length..end];
    }

    /// <summary>Makes sure a key is held: opens the stored one, or makes a new one
    /// when there is none or the stored one is another computer's. A key that
    /// could not be opened just now (<see cref="RegisterKeyState.CouldNotOpen"/>)
    /// is not replaced.</summary>
    private void EnsureKey(string why)
    {
        var state = Load();
        switch (state)
        {
            case RegisterKeyState.Ready:
                return;
            case RegisterKeyState.CouldNotOpen:
                throw new KeyNotOpenedException(
                    "This register's own key could not be opened on this computer just now, so nothing new can be recorded. Nothing was changed. Close the program and start it again; if it still says this, restart the computer.");
        }

        Make(leaving: null);
        _log?.Write("Security",
            state == RegisterKeyState.Unreadable
                ? $"the register signing key on this register is another computer's and could not be opened here; a new one was made ({why}){Where()} - this register is now {Current()} and must be admitted again"
                : $"register signing key made ({why}){Where()} - this register is {Current()}");
    }

    /// <summary>Where the held key is, for the log: in the platform under its
    /// name, or in software and why - or nothing when no platform is offered here.
    /// Begins with ", " when not empty.</summary>
    private string Where()
    {
        if (!_platform.Offered) return "";
        return _platformName is { } name
            ? $", in the {_platform.Name} ({name})"
            : ", in software - not in the " + _platform.Name + ": " + _notInPlatform;
    }

    /// <summary>
    /// Makes a new key and holds it: in the platform when it has a spare that can
    /// be kept, otherwise in software. <paramref name="leaving"/> is the platform's
    /// name for the old key, or null when there is none.
    /// </summary>
    private void Make(string? leaving)
    {
        var spare = _platform.TakeSpare(leaving, out var why);
        if (spare is { } made)
        {
            // On a durable store, a spare is kept only once it is marked used;
            // otherwise it is dropped and the key is made in software.
            if (!_store.Durable || _platform.MarkUsed(made.Name, out why))
            {
                // The record is saved before the key is held in memory, so a failed save leaves
                // the old key held and the old record in place.
                _store.Save(KeyHome.Stamp(
                    PlatformTag + made.Name + "|" + RegisterIdentity.From(1, made.Key).PublicKey,
                    _wrapper.Computer));
                // Forget disposes the old key only after the new record is saved, so the key in
                // memory and the record never name different keys once this returns.
                Forget();
                Use(made.Key, made.Name);
                _notInPlatform = null;
                return;
            }

            // A spare that could not be marked used is not kept, so its key object is disposed
            // here before falling back to software.
            made.Key.Dispose();
        }

        MakeInSoftware();
        // The reason is remembered only where a platform is offered; with none, there is nothing
        // to explain.
        _notInPlatform = _platform.Offered ? why : null;
    }

    private void MakeInSoftware()
    {
        var made = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = made.ExportPkcs8PrivateKey();
        try
        {
            _store.Save(KeyHome.Stamp(
                KeyTag + _wrapper.Wrap(KeyPurpose.RegisterSigningKey, pkcs8), _wrapper.Computer));
        }
        finally
        {
            // The plaintext PKCS#8 bytes are zeroed whether or not the wrap and save succeed.
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        Forget();
        Use(made, null);
    }

    /// <summary>Opens the platform key a record names ("name|public key"), or null
    /// if the platform does not have it or its public key is not the one
    /// recorded.</summary>
    private PlatformKey? OpenPlatform(string record)
    {
        var at = record.IndexOf('|', StringComparison.Ordinal);
        PlatformKey? opened;
        // A record with no '|' or with an empty name before it (at <= 0) opens nothing, and the
        // load is treated as not opened.
        if (at <= 0 || (opened = _platform.Open(record[..at])) == null)
            return null;
        // The platform may hand back a different key under the same name; the public key recorded
        // beside the name is the check that it is still this register's key, and a mismatch is
        // disposed rather than used.
        if (RegisterIdentity.From(1, opened.Key).PublicKey != record[(at + 1)..])
        {
            opened.Key.Dispose();
            return null;
        }
        return opened;
    }

    /// <summary>Marks a platform key as used on a durable store, logging when
    /// that fails - the key is usable regardless.</summary>
    private void KeepUsed(string name)
    {
        if (_store.Durable && !_platform.MarkUsed(name, out var why))
            _log?.Write("Security",
                $"this register's key in the {_platform.Name} ({name}) could not be marked used: {why}");
    }

    /// <summary>Loads a PKCS#8 P-256 key, or null when it is not one, and zeroes
    /// the bytes passed in.</summary>
    private static ECDsa? Import(byte[] pkcs8)
    {
        // The curve is not fixed at creation; the KeySize check below refuses a key that is not
        // 256-bit.
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            if (key.KeySize != 256)
            {
                key.Dispose();
                return null;
            }
            return key;
        }
        catch (CryptographicException)
        {
            key.Dispose();
            return null;
        }
        finally
        {
            // The plaintext key bytes are zeroed on every path, including a failed import, so the
            // caller's array never keeps them.
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>Holds a key that was just loaded or made - under its platform
    /// name, or with null for a software key.</summary>
    private void Use(ECDsa key, string? platformName)
    {
        _key = key;
        _platformName = platformName;
        // The public key is taken with station 1 only to read the key; the station plays no part
        // in it.
        _publicKey = RegisterIdentity.From(1, key).PublicKey;
        _state = RegisterKeyState.Ready;
    }

    /// <summary>The identity of the held key for the current station, made again
    /// whenever the station has changed.</summary>
    private RegisterIdentity Current()
    {
        var now = _station();
        var have = _identity;
        // The identity is cached per station; a change of station makes a new one, with the same
        // public key.
        return have != null && have.Station == now
            ? have
            : _identity = new RegisterIdentity(now, _publicKey!);
    }

    /// <summary>Drops what is held in memory, so the key is read from the store
    /// again on the next use.</summary>
    public void Reload()
    {
        using (_gate.EnterScope())
        {
            Forget();
        }
    }

    private void Forget()
    {
        _key?.Dispose();
        _key = null;
        _platformName = null;
        _publicKey = null;
        _identity = null;
        _state = null;
    }
}

/// <summary>A signer whose key lives in memory only.</summary>
public sealed class EphemeralRegisterSigner : IRegisterSigner, IDisposable
{
    private readonly Func<int> _station;
    private readonly Lock _gate = new();
    private ECDsa _key;

    /// <summary>
    /// A signer with a new key for a fixed station.
    /// </summary>
    public EphemeralRegisterSigner(int station)
        : this(() => station)
    {
        // This check runs after the chained constructor, which has already made a key; a station
        // below 1 throws and that key is not disposed here.
        ArgumentOutOfRangeException.ThrowIfLessThan(station, 1);
    }

    /// <param name="station">Read each time the station is needed.</param>
    /// <param name="key">The key to sign with; null makes a new one.</param>
    public EphemeralRegisterSigner(Func<int> station, ECDsa? key = null)
    {
        ArgumentNullException.ThrowIfNull(station);
        _station = station;
        _key = key ?? ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    /// <inheritdoc/>
    public RegisterIdentity Identity
    {
        get { using (_gate.EnterScope()) return RegisterIdentity.From(_station(), _key); }
    }

    /// <inheritdoc/>
    public string Sign(string purpose, ReadOnlySpan<byte> message)
    {
        using var _ = _gate.EnterScope();
        return RegisterSignatures.Sign(_key, purpose, message);
    }

    /// <inheritdoc/>
    public RegisterIdentity Renew(string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        using (_gate.EnterScope())
        {
            // The old key is disposed before the new one is made, under the gate, so no sign in
            // flight sees a disposed key.
            _key.Dispose();
            _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return RegisterIdentity.From(_station(), _key);
        }
    }

    /// <inheritdoc/>
    public X509Certificate2 Certificate(DateTimeOffset now)
    {
        using var _ = _gate.EnterScope();
        return RegisterCertificate.For(_key, _station(), now, keyStaysInItsStore: false);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        _key.Dispose();
    }
}

/// <summary>Sample signers whose key follows from the station number alone - for
/// samples and tests, never for a real register.</summary>
public static class SampleRegisterSigner
{
    /// <summary>A sample signer, keyed by the station it has when made.</summary>
    public static EphemeralRegisterSigner For(Func<int> station)
    {
        ArgumentNullException.ThrowIfNull(station);
        // The station is read once here to derive the key; a later change of station changes the
        // identity's station but not the key.
        return new EphemeralRegisterSigner(station, Key(station()));
    }

    /// <summary>The public key of a station's sample signer.</summary>
    public static string PublicKey(int station)
    {
        using var key = Key(station);
        return RegisterIdentity.From(station, key).PublicKey;
    }

    /// <summary>Derives a station's sample key from a fixed text that is not a
    /// secret.</summary>
    private static ECDsa Key(int station)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(station, 1);
        // The same station always gives the same key, so anyone who knows the text can sign as a
        // sample register.
        return P256Scalar.KeyFrom(SHA256.HashData(Encoding.UTF8.GetBytes(
            "LordaRexPos sample register " + station.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - not a secret")));
    }
}

/// <summary>A register key known to a site: when and by whom it was admitted,
/// whether, when, by whom and why it was revoked, and the last sequence number
/// seen from it.</summary>
public sealed partial record RegisterKey(
    string PublicKey,
    DateTimeOffset AdmittedAt,
    string AdmittedBy,
    DateTimeOffset? RevokedAt = null,
    string? RevokedBy = null,
    string? RevokedWhy = null,
    long? LastSeq = null);

/// <summary>What is kept about a register being retired: when, by whom, its last
/// sequence number, the station that replaced it if any, whether it was stolen,
/// and why.</summary>
public sealed record RegisterRetirement(
    DateTimeOffset At,
    string By,
    long LastSeq,
    int? ReplacedBy = null)
{
    /// <summary>
    /// Init-only, so it is set where the retirement is made and not changed after.
    /// </summary>
    public bool Stolen { get; init; }

    public string? Reason { get; init; }
}
