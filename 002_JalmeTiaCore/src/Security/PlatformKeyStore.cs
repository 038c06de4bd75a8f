using System.Security.Cryptography;

using Microsoft.Win32;

namespace JalmeTia.Core.Security;

/// A store's answer about a key: its name, and the key itself for consultation. The key is the
/// caller's to dispose.
public sealed record PlatformKey(string Name, ECDsa Key);

/// Every key store for this computer, behind one switch. The history's only point of variation
/// is where the register's key lives; with no store, the history keeps a software key and the
/// register is still complete — legitimately, by its proof.
public static class PlatformKeyStores
{
  /// For the machines the owner said are made without one: peers that import the software and
  /// this computer's drills wanting the known answer, choosing software keys for themselves.
  public static bool SoftwareOnly { get; set; }

  // The answer for a computer without a key store of its own.
  public static readonly IPlatformKeyStore None = new NoPlatformKeyStore();

  public static IPlatformKeyStore ForThisMachine()
  {
    // A non-Windows computer, or one set to software keys, gets the empty store, and the history
    // falls back to its own software key.
    if (!OperatingSystem.IsWindows() || SoftwareOnly) return None;
    return new WindowsPlatformKeyStore();
  }

  /// <summary>
  /// Offers nothing: Open finds no key, TakeSpare hands none out, and MarkUsed refuses, each with
  /// the same reason.
  /// </summary>
  private sealed class NoPlatformKeyStore : IPlatformKeyStore
  {
    /// <summary>
    /// Empty name, matching Offered being false.
    /// </summary>
    public string Name => string.Empty;

    public bool Offered => false;

    public PlatformKey Open(string name) => null;

    public PlatformKey TakeSpare(string notThis, out string whyNot)
    {
      whyNot = "this computer offers no key store of its own";
      return null;
    }

    public bool MarkUsed(string name, out string whyNot)
    {
      whyNot = "this computer offers no key store of its own";
      return false;
    }
  }
}

/// In-memory store for the drills: real P-256 keys held as parameters, so the drill runs on a
/// machine with no key store.
public sealed class FakePlatformKeyStore : IPlatformKeyStore
{
  /// <summary>
  /// One gate covers the key table, the spare list and the counter, so a key is never a spare
  /// without parameters behind it.
  /// </summary>
  private readonly Lock _gate = new();
  private readonly Dictionary<string, ECParameters> _keys = new(StringComparer.Ordinal);
  private readonly List<string> _spares = new();
  private int _made;
  private int _exportAttempts;

  public string Name => "TPM";

  public bool Offered => true;

  public string MakeSpare()
  {
    // The key is made outside the gate and only its parameters are kept under it; the ECDsa itself
    // is disposed at once.
    using var curve = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    using (_gate.EnterScope())
    {
      // The counter only rises under the gate, so the names run fake-register-1, fake-register-2,
      // … and never repeat.
      var name = $"fake-register-{++_made}";
      _keys[name] = curve.ExportParameters(true);
      _spares.Add(name);
      return name;
    }
  }

  /// The public key the registration carries (see RegisterIdentity).
  public string PublicKeyOf(string name)
  {
    // The opened key is disposed here; only the public key text outlives the call.
    using var key = Open(name)?.Key ?? throw new KeyNotFoundException(name);
    return RegisterIdentity.From(1, key).PublicKey;
  }

  /// How many times a holder has tried to get the private key out of a key this store opened.
  public int ExportAttempts => Volatile.Read(ref _exportAttempts);

  /// Refuses MarkUsed with this message, without a Windows machine to provoke it.
  public string MarkUsedRefusal { get; set; }

  /// The names of the keys made ready and not yet marked used.
  public IReadOnlyList<string> Spares
  {
    get
    {
      // A copy, so a caller can enumerate it while another thread takes or marks spares.
      lock (_gate) return [.. _spares];
    }
  }

  public PlatformKey Open(string name)
  {
    using (_gate.EnterScope())
    {
      // An unknown name gives null rather than throwing, as the real store's Open does.
      if (!_keys.TryGetValue(name, out var parameters)) return null;

      // The ECDsa the holder is handed is the same thing the real store hands back: a key that
      // was never agreed to export.
      var key = new NonExportableECDsa(parameters,
        exportAttempted: () => Interlocked.Increment(ref _exportAttempts));
      // Each Open makes a new key object, so every caller owns and disposes its own.
      return new PlatformKey(name, key);
    }
  }

  /// The private scalar, for a drill that must forge a signature under a real register's key.
  /// Never behind the product's surface.
  internal byte[] PrivateScalarForTests(string name)
  {
    // Cloned so the caller cannot change the stored scalar through the returned array.
    using (_gate.EnterScope()) return (byte[])_keys[name].D.Clone();
  }

  public PlatformKey TakeSpare(string notThis, out string whyNot)
  {
    using (_gate.EnterScope())
    {
      // The first spare other than notThis, in the order made; with only notThis or nothing left,
      // the answer is null with a reason.
      var name = _spares.FirstOrDefault(s => s != notThis);
      whyNot = name == null ? "no key was made ready by the installer" : string.Empty;
      // Open takes the same gate again; Lock lets the holding thread re-enter. The spare stays
      // listed until MarkUsed removes it.
      return name == null ? null : Open(name);
    }
  }

  public bool MarkUsed(string name, out string whyNot)
  {
    using (_gate.EnterScope())
    {
      // A set refusal wins every time, and the spare list is left as it was.
      if (MarkUsedRefusal is { } refusal)
      {
        whyNot = refusal;
        return false;
      }

      // Removing a name that is not a spare still answers true.
      _spares.Remove(name);
      whyNot = string.Empty;
      return true;
    }
  }
}

/// An ECDsa over a known private scalar that refuses to hand it out, counting each attempt.
/// Signs by delegating to the native implementation of the same curve.
public sealed class NonExportableECDsa : ECDsa
{
  private readonly ECDsa _inner;
  private readonly Action _exportAttempted;

  /// <summary>
  /// The scalar is imported once into the inner key; afterwards this object only ever hands out the
  /// public half.
  /// </summary>
  public NonExportableECDsa(ECParameters parameters, Action exportAttempted = null)
  {
    _exportAttempted = exportAttempted;
    _inner = ECDsa.Create(parameters);
    // Reports the inner key's size, so a check such as KeySize == 256 sees the real curve.
    KeySizeValue = _inner.KeySize;
    LegalKeySizesValue = [new KeySizes(256, 256, 0)];
  }

  public override byte[] SignHash(byte[] hash) => _inner.SignHash(hash);
  public override bool VerifyHash(byte[] hash, byte[] signature) => _inner.VerifyHash(hash, signature);

  // Counted, and refused: the TPM's answer to "export this key" is "no", and this one agrees.
  public override ECParameters ExportParameters(bool includePrivateParameters)
  {
    if (includePrivateParameters)
    {
      _exportAttempted?.Invoke();
      throw new CryptographicException("The key cannot be exported (a platform key).");
    }

    return _inner.ExportParameters(false);
  }

  /// <summary>
  /// Routed through ExportParameters so an explicit-form request for the private half is counted
  /// and refused too.
  /// </summary>
  public override ECParameters ExportExplicitParameters(bool includePrivateParameters)
    => includePrivateParameters ? ExportParameters(true) : _inner.ExportExplicitParameters(false);

  public override void ImportParameters(ECParameters parameters)
    => throw new CryptographicException("A platform key is made in its store, never imported.");

  public override void GenerateKey(ECCurve curve)
    => throw new CryptographicException("A platform key is made in its store.");

  protected override void Dispose(bool disposing)
  {
    if (disposing) _inner.Dispose();
    base.Dispose(disposing);
  }
}
