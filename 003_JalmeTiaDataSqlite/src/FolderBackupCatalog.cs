using System.Globalization;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A folder of copies, each told of by the hash of its file.
/// </summary>
public sealed class FolderBackupCatalog(string folder): IBackupCatalog
{
  public string Folder => folder;

  public IReadOnlyList<BackupInfo> List()
  {
    // A folder that is missing gives an empty list, not an error.
    if (!Directory.Exists(folder)) return [];
    List<BackupInfo> gathered = [];
    // Files that cannot be read as copies are left out. Every file is hashed and opened on every
    // call.
    gathered.AddRange(Directory.EnumerateFiles(folder, "*.db").Select(BackupFile.Read)
                              .OfType<BackupInfo>().OrderByDescending(b => b.TakenAt));
    return gathered;
  }

  public string? Fetch(string id)
  {
    if (!Directory.Exists(folder)) return null;
    // This hashes each file until one matches. When two files have the same content, the first one
    // enumerated is returned.
    return Directory.EnumerateFiles(folder, "*.db")
                    .FirstOrDefault(f => string.Equals(BackupFile.Hash(f), id, StringComparison.Ordinal));
  }

  /// <summary>
  /// Puts a fresh copy of <paramref name="db"/> into the folder and reads it back the way it will be told of.
  /// </summary>
  public BackupInfo? TakeNow(PosDatabase db, DateTimeOffset now)
  {
    ArgumentNullException.ThrowIfNull(db);
    Directory.CreateDirectory(folder);
    var path = Path.Combine(folder,
                            $"register{db.Station}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.db");
    db.SnapshotTo(path);
    // Reading the copy back gives the same hash and details that List would report for it.
    return BackupFile.Read(path);
  }
}
