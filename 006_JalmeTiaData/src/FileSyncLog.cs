using Why = JalmeTia.Core.Diagnostics.Problems;

namespace JalmeTia.Data;

/// <summary>
/// The sync log -- <c>sync.log</c> beside the database, one line per entry, rolled over to <c>sync.old.log</c>
/// once it's past <see cref="MaxBytes"/>. Writing it never fails the caller.
/// </summary>
public sealed class FileSyncLog
{
    public const string FileName = "sync.log";
    public const string OldFileName = "sync.old.log";
    public const long MaxBytes = 2097152L;

    public FileSyncLog(string folder, Func<DateTimeOffset> now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(now);
        _folder = folder;
        _now = now;
    }

    /// <summary>The log in the database's folder, or null when there's no database path.</summary>
    public static FileSyncLog? Beside(string? databasePath, Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(now);
        if (string.IsNullOrWhiteSpace(databasePath)) return null;
        // The full path is used so that a bare file name still resolves to the working folder and
        // not an empty one.
        var folder = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        return string.IsNullOrEmpty(folder) ? null : new FileSyncLog(folder, now);
    }

    public string FilePath => Path.Combine(_folder, FileName);

    public void Write(string line)
    {
        // Line endings become spaces so one call always makes exactly one log line.
        var entry = FormattableString.Invariant($"{_now():yyyy-MM-dd HH:mm:ss zzz}  {Why.Scrub(line).ReplaceLineEndings(" ")}")
                    + Environment.NewLine;
        lock (_gate)
            try
            {
                Directory.CreateDirectory(_folder);
                var path = FilePath;
                // Over 2 MiB the log rolls to sync.old.log and replaces any earlier old file.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, Path.Combine(_folder, OldFileName), true);
                bool fresh = !File.Exists(path);
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                if (fresh && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                stream.Write(new System.Text.UTF8Encoding(false).GetBytes(entry));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { /* a sync log that can't be written is skipped */ }
    }

    private readonly string _folder;
    private readonly Func<DateTimeOffset> _now;
    private readonly System.Threading.Lock _gate = new();
}
