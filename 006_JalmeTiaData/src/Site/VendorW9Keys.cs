using System.Security.Cryptography;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Site;

/// Holds this company's private key for the vendor W-9.
///
/// It is made the first time this is asked and never changes, so a W-9 a
/// company already printed with this id is still opened later. Refusing to
/// mint a key while none can be kept is the whole point: a second key would
/// make every earlier print unopenable, silently.
///
/// <c>Public()</c> runs under <c>_gate</c>: without the lock two callers
/// could each see no key, each mint one, and the slower one would overwrite
/// the faster.
public sealed class VendorW9Keys
{
  private readonly Func<string?> load;
  private readonly Action<string?> save;
  private readonly ISecretProtector secrets;

  /// The settings name the key is stored under; public so the composition
  /// root seeds against it rather than keeping a second copy of the literal.
  public const string SettingName = "vendor-w9-key";

  private readonly Lock _gate = new();

  public VendorW9Keys(
    Func<string?> load, Action<string?> save, ISecretProtector secrets)
  {
    this.load = load;
    this.save = save;
    this.secrets = secrets;
  }

  /// The stored record with its key sealed once more by <paramref name="reseal"/>.
  /// Returns null when there is nothing to carry across: no parseable
  /// record, a key that could not be resealed, or one that came back
  /// unchanged.
  public static string? Resealed(string? stored, Func<string, string?> reseal)
  {
    ArgumentNullException.ThrowIfNull(reseal);
    Stored? current;
    try
    {
      current = stored is { Length: > 0 }
        ? System.Text.Json.JsonSerializer.Deserialize<Stored>(stored)
        : null;
    }
    catch (System.Text.Json.JsonException)
    {
      return null;
    }

    // A record that did not parse never reaches reseal; a null from reseal means the key could not
    // be carried and nothing is written back.
    var sealed_ = current is null ? null : reseal(current.SealedKey);
    // An unchanged result returns null so the caller can skip a write that would change nothing.
    return sealed_ is null || sealed_ == current.SealedKey
      ? null
      : System.Text.Json.JsonSerializer.Serialize(
          current with { SealedKey = sealed_ });
  }

  public static VendorW9Keys InMemory(ISecretProtector secrets)
  {
    string? held = null;
    // The key lives only in this closure, so it is lost when the instance goes and a new one mints
    // afresh.
    return new VendorW9Keys(() => held, v => held = v, secrets);
  }

  /// Why no key can be kept here, or null when one can.
  public string? CannotKeepReason => TaxId.CannotSealReason(secrets);

  public PortalW9Key? Public()
  {
    using var _ = _gate.EnterScope();
    var held = Read();
    if (held is not null)
    {
      // A record is answered only if its key still opens here and matches its Kid; a record that
      // fails to open falls through to the checks below.
      using var ours = OpenKey(held);
      if (ours is not null)
        return new PortalW9Key(held.Kid, held.Spki);
    }

    // Not while the protector cannot keep a key: a per-run key would mint a
    // fresh lockbox on every run and every earlier print would quietly stop
    // opening.
    if (CannotKeepReason is not null)
      return null;

    // A second look before minting: a key found now is answered as-is
    // rather than replaced.
    var late = Read();
    if (late is not null)
    {
      using var theirs = OpenKey(late);
      if (theirs is not null)
        return new PortalW9Key(late.Kid, late.Spki);
    }

    // A record this protector could still open later is not one we may
    // replace.
    if (late is not null && CompanyKeyring.NotOpenedJustNow(secrets, late.SealedKey))
      return null;

    // Minting happens only with no readable record, a protector able to keep keys, and nothing it
    // could later open, so an existing key is never silently replaced.
    var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    try
    {
      var spki = key.ExportSubjectPublicKeyInfo();
      var pkcs8 = key.ExportPkcs8PrivateKey();
      var stored = new Stored(
        W9Crypto.KeyId(spki),
        Convert.ToBase64String(spki),
        secrets.Protect(Convert.ToBase64String(pkcs8)));
      // The plain PKCS#8 bytes are cleared as soon as they are sealed, before the record is saved.
      CryptographicOperations.ZeroMemory(pkcs8);
      save(System.Text.Json.JsonSerializer.Serialize(stored));
      return new PortalW9Key(stored.Kid, stored.Spki);
    }
    finally
    {
      (key as IDisposable)?.Dispose();
    }
  }

  public string? KeyId => Read()?.Kid;

  public byte[]? Open(W9Envelope envelope, Guid vendorId)
  {
    ArgumentNullException.ThrowIfNull(envelope);
    var held = Read();
    // An envelope sealed under another key id is refused before any unsealing, so a mismatched Kid
    // costs no DPAPI call.
    if (held is null || held.Kid != envelope.Kid)
      return null;

    using var key = OpenKey(held);
    return key is null ? null : W9Crypto.Open(envelope, key, vendorId);
  }

  private Stored? Read()
  {
    try
    {
      // Unparseable JSON reads as no record, the same as an empty or missing setting.
      var raw = load();
      return raw is { Length: > 0 }
        ? System.Text.Json.JsonSerializer.Deserialize<Stored>(raw)
        : null;
    }
    catch (System.Text.Json.JsonException)
    {
      return null;
    }
  }

  private ECDiffieHellman? OpenKey(Stored held)
  {
    // Null is both no readable key and a key this machine cannot open, for
    // instance after a DPAPI user change.
    var pkcs8Text = secrets.Unprotect(held.SealedKey);
    if (pkcs8Text is null) return null;

    byte[] pkcs8;
    try { pkcs8 = Convert.FromBase64String(pkcs8Text); }
    catch (FormatException) { return null; }

    var key = ECDiffieHellman.Create();
    try
    {
      key.ImportPkcs8PrivateKey(pkcs8, out _);
      // The key must derive the stored Kid, so a sealed key swapped under another record's id is
      // not used.
      return W9Crypto.KeyId(key.ExportSubjectPublicKeyInfo()) == held.Kid
        ? key
        : Dispose(key);
    }
    catch (CryptographicException)
    {
      return Dispose(key);
    }
    finally
    {
      // PKCS#8 DER includes the private EC scalar and sits as an ordinary
      // byte[] until the collector moves it, so the unsealed bytes must be
      // cleared here just as <see cref="Public"/> clears them after writing
      // the record.
      CryptographicOperations.ZeroMemory(pkcs8);
    }
  }

  private static ECDiffieHellman? Dispose(ECDiffieHellman key)
  {
    key.Dispose();
    return null;
  }

  private sealed record Stored(string Kid, string Spki, string SealedKey);
}
