using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Where a register's backups are kept and can be fetched from.
/// </summary>
/// <remarks>
/// <c>Id</c> is a hash of the copy's file itself, not where it is put: a copy moved elsewhere is the same thing.
/// </remarks>
public interface IBackupCatalog
{
  /// <summary>Newest first.</summary>
  IReadOnlyList<BackupInfo> List();

  /// <returns>Where the file <paramref name="id"/> is, or <c>null</c> when it is no longer here.</returns>
  string? Fetch(string id);

  /// <summary>Where a file is coming from, or <c>null</c> when that is not told.</summary>
  string? Source(string id) => null;
}
