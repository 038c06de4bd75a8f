/*
 * Reads a backup copy read-only with pooling off, names it by the SHA-256 of its bytes, and takes
 * its snapshot time, station, entry count and high water from the copy itself. A file that is
 * missing or raises a SqliteException while being read yields null instead of an error. Hash is
 * also what FolderBackupCatalog compares ids against when fetching a copy.
 */
using System.Globalization;
using System.Security.Cryptography;
using JalmeTia.Core.Sync;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Reads what one of a register's copies is: <c>null</c> when it is missing or cannot be read as a copy.
/// </summary>
public static class BackupFile
{
  /// <summary>Reads nothing more of it than is needed to say what the file is.</summary>
  public static BackupInfo? Read(string path)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    if (!File.Exists(path)) return null;

    try
    {
      // The id comes from the file's bytes, not its path, so a moved copy keeps the same id.
      var id = Hash(path);
      using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
                                                  {
                                                    DataSource = path,
                                                    Mode = SqliteOpenMode.ReadOnly,
                                                    Pooling = false
                                                  }
                                                  .ConnectionString);
      connection.Open();

      var at = PosDatabase.Scalar(connection, null, "SELECT value FROM local_meta WHERE key = 'snapshot_taken_at';")
        as string;
      // The snapshot_of key is preferred, and the station key is read only when a copy has no
      // snapshot_of.
      var station = PosDatabase.Scalar(connection, null, "SELECT value FROM local_meta WHERE key = 'snapshot_of';")
        as string
        ?? PosDatabase.Scalar(connection, null, "SELECT value FROM local_meta WHERE key = 'station';") as string;
      // With no recorded time, the file's last write time is used instead, taken as UTC.
      var takenAt = at is null
                      ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero)
                      : DateTimeOffset.ParseExact(at, "o", CultureInfo.InvariantCulture,
                                                  DateTimeStyles.RoundtripKind);

      // A station that is missing or not a whole number is given as 0.
      return new BackupInfo(id, takenAt,
                            int.TryParse(station, NumberStyles.Integer, CultureInfo.InvariantCulture, out var from)
                              ? from
                              : 0,
                            Convert.ToInt64(PosDatabase.Scalar(connection, null, "SELECT COUNT(*) FROM entry;"),
                                            CultureInfo.InvariantCulture),
                            PosDatabase.HighWater(connection, null));
    }
    catch (SqliteException)
    {
      // Half a copy, or not a copy at all.
      return null;
    }
  }

  public static string Hash(string path)
  {
    using var stream = File.OpenRead(path);
    // The hex is lower-case so that ids match with ordinal comparison, as Fetch does.
    return Convert.ToHexStringLower(SHA256.HashData(stream));
  }
}
