using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Core.Backup;

/// <summary>
/// The keys behind the off-machine backups. A company data key names and wraps
/// the fresh key of each backup file.
/// </summary>
public static class BackupKeys
{
  /// <summary>The encryption key of one backup file, 256 bits.</summary>
  public const int FileKeyBytes = 32;

  /// <summary>What marks a wrapped file key: "backup key, version 1".</summary>
  public const string WrappedTag = "bk:v1:";

  const int NonceBytes = 12, TagBytes = 16;

  /// <summary>The RFC 5869 info string for the wrapping key.</summary>
  public static ReadOnlySpan<byte> WrapInfo => ProtocolLabels.BackupKeyWrap;

  /// <summary>The short label that names a company data key. Not secret; not the key.</summary>
  public static string KeyId(ReadOnlySpan<byte> dataKey)
  {
    CheckDataKey(dataKey);
    var buffer = new byte[KeyIdLabel.Length + dataKey.Length];
    KeyIdLabel.CopyTo(buffer);
    dataKey.CopyTo(buffer.AsSpan(KeyIdLabel.Length));
    // The id is the first 16 hex characters of a SHA-256 over the label plus the key, so it names
    // the key without holding it. The buffer holds the key and is zeroed.
    var label = Convert.ToHexStringLower(SHA256.HashData(buffer))[..TagBytes];
    CryptographicOperations.ZeroMemory(buffer);
    return label;
  }

  static ReadOnlySpan<byte> KeyIdLabel => ProtocolLabels.CompanyDataKeyId;

  /// <summary>
  /// The key that wraps a file's key: <c>HKDF-SHA256</c> of the company data key,
  /// with no salt and a fixed label.
  /// </summary>
  public static byte[] DeriveWrappingKey(ReadOnlySpan<byte> dataKey)
  {
    CheckDataKey(dataKey);
    var key = new byte[FileKeyBytes];
    // With no salt, the same data key always gives the same wrapping key. A fresh random nonce on
    // every wrap keeps each wrap apart.
    HKDF.DeriveKey(HashAlgorithmName.SHA256, dataKey, key, [], WrapInfo);
    return key;
  }

  /// <summary>A fresh key for one backup file.</summary>
  public static byte[] NewFileKey() => RandomNumberGenerator.GetBytes(FileKeyBytes);

  /// <summary>
  /// <c>bk:v1:</c> plus base64 of <c>nonce | sealed file key | tag</c>, sealed with
  /// the wrapping key and bound to the data key's id, so it unwraps only under that key.
  /// </summary>
  public static string Wrap(ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> fileKey)
  {
    if (fileKey.Length != FileKeyBytes)
      throw new ArgumentException($"A file key is {FileKeyBytes} bytes.", nameof(fileKey));

    var wrapping = DeriveWrappingKey(dataKey);
    try
    {
      var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
      // The record is 12 + 32 + 16 = 60 bytes, the only length Unwrap accepts.
      var record = new byte[NonceBytes + FileKeyBytes + TagBytes];
      nonce.CopyTo(record, 0);
      using var aesGcm = new AesGcm(wrapping, TagBytes);
      // Associated data is the tag plus the key id, so a record sealed under one data key fails
      // the tag check under any other.
      aesGcm.Encrypt(nonce, fileKey, record.AsSpan(NonceBytes, FileKeyBytes), record.AsSpan(NonceBytes + FileKeyBytes), Encoding.ASCII.GetBytes(WrappedTag + KeyId(dataKey)));
      return WrappedTag + Convert.ToBase64String(record);
    }
    finally
    {
      CryptographicOperations.ZeroMemory(wrapping);
    }
  }

  /// <summary>The file key, or <c>null</c> when it cannot be unwrapped with this key.</summary>
  public static byte[]? Unwrap(ReadOnlySpan<byte> dataKey, string wrapped)
  {
    // Every malformed input returns null instead of throwing, the same as a wrong key: a bad
    // prefix, bad base64 or a wrong length.
    if (string.IsNullOrEmpty(wrapped) || !wrapped.StartsWith(WrappedTag, StringComparison.Ordinal))
      return null;
    byte[] record;
    try { record = Convert.FromBase64String(wrapped[WrappedTag.Length..]); }
    catch (FormatException) { return null; }
    if (record.Length != NonceBytes + FileKeyBytes + TagBytes)
      return null;

    var wrapping = DeriveWrappingKey(dataKey);
    var fileKey = new byte[FileKeyBytes];
    try
    {
      using var aesGcm = new AesGcm(wrapping, TagBytes);
      aesGcm.Decrypt(record.AsSpan(0, NonceBytes), record.AsSpan(NonceBytes, FileKeyBytes), record.AsSpan(NonceBytes + FileKeyBytes), fileKey, Encoding.ASCII.GetBytes(WrappedTag + KeyId(dataKey)));
      return fileKey;
    }
    catch (CryptographicException)
    {
      // A failed tag check can leave bytes in the output buffer, so it is zeroed before null is
      // returned.
      CryptographicOperations.ZeroMemory(fileKey);
      return null;
    }
    finally
    {
      CryptographicOperations.ZeroMemory(wrapping);
    }
  }

  static void CheckDataKey(ReadOnlySpan<byte> dataKey)
  {
    // Data keys and file keys are held to the same 32 bytes.
    if (dataKey.Length != FileKeyBytes)
      throw new ArgumentException($"A company data key is {FileKeyBytes} bytes.", nameof(dataKey));
  }
}
