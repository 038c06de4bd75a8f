using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Backup;
namespace JalmeTia.Data.Sqlite;
/// <summary>
/// Where a fresh computer's first start took its data from.
///
/// Every backup a computer writes for itself is written under the key it already has, so a
/// computer that has never had a shop on it cannot read its own backups, and the choice it is
/// shown is a list of backups and a recovery key to open them with.
///
/// The list holds everything the computer can see, whatever the key opens: `_catalog` is a
/// <see cref="CompositeBackupCatalog"/> over a folder catalog (when the folder is listed) and a
/// <see cref="EncryptedBackupCatalog"/> per remote destination. When restoration then meets a backup
/// its key does not open, <see cref="NeedsRecoveryKey"/> says so, the recovery key is asked for, and
/// the same backup is offered again with that key laid on it.
/// </summary>
public sealed class FirstRunBackups : IBackupChoice
{
  private readonly string _cacheFolder;
  private readonly CompositeBackupCatalog _catalog;
  private byte[]? _key;

  // A computer that has no database yet has no folder beside it for the catalog's cache, so the
  // catalog is told where to keep its cache rather than being allowed to invent one.
  public FirstRunBackups(string folder, string cacheFolder, IReadOnlyList<IBackupDestination> remote, bool includeFolder, ICompanyKeyLocks ownerLocks)
  {
    ArgumentNullException.ThrowIfNull(remote);
    Folder = folder;
    _remote = remote;
    _folder = includeFolder;
    _ownerLocks = ownerLocks;
    // With no cache folder given, the cache goes inside the backups folder itself.
    _cacheFolder = cacheFolder ?? Path.Combine(folder, "cache");
    // The list of catalogs is built by a factory, so each listing sees the current Folder and the
    // key given at that moment; the folder's encrypted catalog sits beside the plain one so
    // backups there that need the recovery key are listed too.
    _catalog = new CompositeBackupCatalog(() => new List<IBackupCatalog>(
      _folder
        ? new IBackupCatalog[] { new FolderBackupCatalog(Folder), new EncryptedBackupCatalog(Destination, RecoveryKeyCopy, _cacheFolder) }
        : Array.Empty<IBackupCatalog>())
      .Concat(_remote.Select(d => (IBackupCatalog)new EncryptedBackupCatalog(d, RecoveryKeyCopy, _cacheFolder))).ToList());
  }

  public bool ListsFolder => _folder;

  public bool ListsGtServer => _remote.Any(d => d.Kind == BackupDestinationKind.GtServer);

  // The backups folder beside the database ("<folder>/backups").
  public static string BesideDatabase(string path)
    => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", "backups");

  public string Folder { get; set; }

  // Lists what the computer can see: the backups in the folder when it is listed, and every remote
  // destination's, decrypted with the recovery key when one has been given.
  public IBackupCatalog Catalog => _catalog;
  private FolderBackupDestination Destination => new(Folder, 30);

  public IReadOnlyList<BackupInfo> Backups() => _catalog.List();
  public string BackupsWhere => Folder;
  public string Where(BackupInfo backup)
  {
    ArgumentNullException.ThrowIfNull(backup);
    return _catalog.Source(backup.Id) ?? Folder;
  }

  private readonly IReadOnlyList<IBackupDestination> _remote;

  public bool NeedsRecoveryKey(BackupInfo backup)
  {
    ArgumentNullException.ThrowIfNull(backup);
    var source = _catalog.Source(backup.Id);
    // Only backups that came through an encrypted catalog (the folder's encrypted one when the
    // folder is listed, or a remote one) can need the recovery key; the plain folder catalog's own
    // backups do not.
    return
      (_folder && string.Equals(source, Destination.Name, StringComparison.Ordinal)) ||
      _remote.Any(d => string.Equals(source, d.Name, StringComparison.Ordinal));
  }
  private readonly bool _folder;
  private readonly ICompanyKeyLocks _ownerLocks;

  public string? RecoveryKeyProblem(BackupInfo backup, string typed)
  {
    ArgumentNullException.ThrowIfNull(backup);
    var key = RecoveryKey.Parse(typed ?? string.Empty);
    if (key is null) return "That is not a recovery key, or has a typo.";
    try
    {
      var keyId = KeyIdOf(backup);
      // A backup whose key id is unknown is not turned away here; the key is then checked only
      // when the backup is opened.
      return keyId is null || string.Equals(keyId, BackupKeys.KeyId(key), StringComparison.Ordinal)
        ? null
        : "That recovery key does not open this backup: it is another shop's key, or not the one this backup was made under.";
    }
    finally { CryptographicOperations.ZeroMemory(key); }
  }

  public string? KeyIdOf(BackupInfo backup)
  {
    ArgumentNullException.ThrowIfNull(backup);
    var source = _catalog.Source(backup.Id);
    // A backup whose source is no remote destination is looked up in the folder destination.
    var destination = _remote.FirstOrDefault(d => string.Equals(source, d.Name, StringComparison.Ordinal)) ?? Destination;
    // Blocks on the listing; this lists the whole destination to find one manifest, once per call.
    return destination.ListAsync().GetAwaiter().GetResult()
      .FirstOrDefault(b => string.Equals(b.Manifest.Id, backup.Id, StringComparison.Ordinal))?.Manifest.KeyId;
  }

  public ICompanyKeyLocks OwnerLocks => _ownerLocks;

  public void UseRecoveryKey(ReadOnlySpan<byte> dataKey)
  {
    // The earlier key is cleared before being replaced, so no old copy is left behind.
    ForgetRecoveryKey();
    _key = dataKey.ToArray();
  }

  public void ForgetRecoveryKey()
  {
    if (_key is not null) CryptographicOperations.ZeroMemory(_key);
    _key = null;
  }

  /// <summary>
  /// Each catalog gets its own copy, so a catalog that clears or holds its copy leaves the kept key
  /// as it was, and ForgetRecoveryKey clears only this class's array.
  /// </summary>
  private byte[]? RecoveryKeyCopy() => _key is null ? null : (byte[])_key.Clone();

  // A computer with no shop on it has no data of its own to back up, so there is nothing to save out.
  public bool CanBackUpNow => false;
  public BackupInfo BackUpNow() => throw new InvalidOperationException("This computer has no data of its own to back up yet.");

  public static string Describe(BackupInfo backup)
  {
    ArgumentNullException.ThrowIfNull(backup);
    // Invariant culture keeps the text the same whatever the computer's language settings.
    return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{backup.When}, Register {backup.Register}");
  }
}
