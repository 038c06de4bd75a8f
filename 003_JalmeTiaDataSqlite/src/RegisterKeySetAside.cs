using System.Globalization;
using System.IO;
using System.Text;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The restore takes its register's whole log out of the database: it is what a restore throws
/// away. That includes its register <em>key</em>, which nothing else holds by then, because this
/// register's public key travels out to the other registers only in its admission request and
/// survives nowhere of its own. The other registers will not admit a key with no note of why it
/// left, so the record is written here, as a file beside the data, in the same folder: there is
/// no data left to put it in.
/// </summary>
public static class RegisterKeySetAside
{
    /// <summary>What the file name starts with; the date and time follow it.</summary>
    public const string Marker = ".register-key-set-aside-";

    /// <summary>
    /// Writes <paramref name="record"/> as a new file in the folder holding
    /// <paramref name="databasePath"/>, and returns its full name. Its own name, rather than a
    /// value in the data file, because the data file is the thing being rolled back.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="databasePath"/> or <paramref name="record"/> has no value.</exception>
    /// <exception cref="IOException">The file could not be written, or the names usable for it ran out.</exception>
    public static string Write(string databasePath, string record, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(record);

        // The UTC time, formatted with the invariant culture, keeps the name the same on every
        // machine; for example "data.db.register-key-set-aside-20240102-030405.txt".
        string prefix = databasePath + Marker + now.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // A second write in the same second gets "-2", then "-3", and so on; after 1000 names are
        // taken the write fails.
        for (int attempt = 1; attempt <= 1000; attempt++)
        {
            string name = prefix + (attempt == 1 ? string.Empty : "-" + attempt.ToString(CultureInfo.InvariantCulture)) + ".txt";
            if (!File.Exists(name))
            {
                // A new file, flushed to disk: once the restore swaps the data in, the record is
                // all there is.
                using var stream = new FileStream(name, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                try
                {
                    stream.Write(Encoding.UTF8.GetBytes(record + Environment.NewLine));
                    // Flushing to disk, not just to the OS, keeps the record through a power loss
                    // during the restore.
                    stream.Flush(flushToDisk: true);
                }
                catch (IOException)
                {
                    // The stream is closed before the delete so the half-written file can be
                    // removed; no partial record is left behind.
                    stream.Dispose();
                    File.Delete(name);
                    throw;
                }
                return name;
            }
        }
        throw new IOException("There are too many set-aside key records beside the data already.");
    }
}
