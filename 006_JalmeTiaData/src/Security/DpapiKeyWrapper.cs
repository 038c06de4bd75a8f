using System.Runtime.Versioning;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Security;

/// Wraps keys with Windows DPAPI and reads them back.
///
/// Current ciphertexts are tagged dpapi-m:v1: (DataProtectionScope.LocalMachine),
/// so any Windows login on this computer can read them back. Earlier
/// ciphertexts were tagged dpapi:v1: (CurrentUser); this wrapper never
/// produces that form.
/// rk:v1: labels the key's role in the keyring settings row; the dpapi
/// prefix sits inside it.
/// Any failure to read back returns null.
public sealed class DpapiKeyWrapper : IKeyWrapper
{
  /// <summary>
  /// Unwrap accepts only this machine-scope prefix; anything else, the retired user-scope form
  /// included, returns null.
  /// </summary>
  public const string Tag = "dpapi-m:v1:";
  // Retired user-scope form, never produced.
  public const string RetiredUserScopeTag = "dpapi:v1:";
  internal const DpapiScope Scope = DpapiScope.Machine;

  private readonly IDpapi _dpapi;
  private readonly Func<string?> _computer;
  /// <summary>
  /// Cached after the first read; a null answer is read again on the next call, because ??= only
  /// keeps a non-null value.
  /// </summary>
  private string? _mark;

  public DpapiKeyWrapper()
  {
    // Checked before WindowsDpapi is built, because that class is marked Windows only.
    if (!OperatingSystem.IsWindows())
      throw new PlatformNotSupportedException("DPAPI is Windows only.");
    _dpapi = new WindowsDpapi();
    _computer = KeyHome.OfThisWindows;
  }

  internal DpapiKeyWrapper(IDpapi dpapi, Func<string?>? computer = null)
  {
    ArgumentNullException.ThrowIfNull(dpapi);
    _dpapi = dpapi;
    // Without a supplier the computer reads as null.
    _computer = computer ?? (() => null);
  }

  /// The Windows machine this key is held under, read once and then kept.
  public string? Computer => _mark ??= _computer();

  public string Description
  {
    get => "Windows DPAPI, sealed to this computer (any Windows login on it)";
  }

  /// DPAPI's entropy parameter, not itself secret. It binds which purpose
  /// unwraps a blob, so a key sealed for one role cannot be unwrapped and
  /// passed off as another.
  public static byte[] Entropy(KeyPurpose purpose) => KeyPurposes.Label(purpose);

  public string Wrap(KeyPurpose purpose, ReadOnlySpan<byte> key) =>
    Tag + Convert.ToBase64String(
      _dpapi.Protect(key.ToArray(), Entropy(purpose), Scope));

  public byte[]? Unwrap(KeyPurpose purpose, string wrapped)
  {
    if (string.IsNullOrEmpty(wrapped) || !wrapped.StartsWith(
          Tag,
          StringComparison.Ordinal))
    {
      return null;
    }

    try
    {
      return _dpapi.Unprotect(
        Convert.FromBase64String(wrapped[Tag.Length..]),
        Entropy(purpose),
        Scope);
    }
    catch (Exception ex) when (
      ex is FormatException or System.Security.Cryptography.CryptographicException)
    {
      return null;
    }
  }

  /// True when the stored value, with or without its rk:v1: role label, is
  /// in the retired user-scope form (dpapi:v1:).
  public static bool SealedToOneWindowsUser(string? stored)
  {
    if (string.IsNullOrEmpty(stored))
    {
      return false;
    }

    // The rk:v1: role label is stripped once, so the dpapi prefix is checked where it sits inside
    // that label.
    var sealed_ = stored.StartsWith("rk:v1:", StringComparison.Ordinal)
      ? stored["rk:v1:".Length..]
      : stored;

    return sealed_.StartsWith(RetiredUserScopeTag, StringComparison.Ordinal);
  }
}

[SupportedOSPlatform("windows")]
internal sealed class WindowsDpapi : IDpapi
{
  public byte[] Protect(byte[] data, byte[] entropy, DpapiScope scope) =>
    System.Security.Cryptography.ProtectedData.Protect(
      data, entropy, Windows(scope));

  public byte[] Unprotect(byte[] data, byte[] entropy, DpapiScope scope) =>
    System.Security.Cryptography.ProtectedData.Unprotect(
      data, entropy, Windows(scope));

  // Spelled out rather than cast, so each scope maps by name.
  private static System.Security.Cryptography.DataProtectionScope Windows(
    DpapiScope scope) => scope switch
    {
      DpapiScope.User =>
        System.Security.Cryptography.DataProtectionScope.CurrentUser,
      DpapiScope.Machine =>
        System.Security.Cryptography.DataProtectionScope.LocalMachine,
      _ => throw new ArgumentOutOfRangeException(nameof(scope), scope,
        "Not a DPAPI scope."),
    };
}

/// The composition root's one question about where the keys live: DPAPI on
/// Windows, the development wrapper elsewhere.
public static class KeyWrappers
{
  /// <summary>
  /// Off Windows the development wrapper is chosen, so the DpapiKeyWrapper constructor never throws
  /// here.
  /// </summary>
  public static IKeyWrapper ForThisMachine() =>
    OperatingSystem.IsWindows()
      ? new DpapiKeyWrapper()
      : new JalmeTia.Core.Security.DevelopmentKeyWrapper();
}
