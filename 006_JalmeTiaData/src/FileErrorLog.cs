using JalmeTia.Core.Diagnostics;
using Why = JalmeTia.Core.Diagnostics.Problems;

namespace JalmeTia.Data;

/// <summary>
/// The error log -- one file, <c>errors.log</c>, in the data folder when that folder exists, otherwise in the first
/// fallback folder that can be written.
/// </summary>
public sealed class FileErrorLog(string? dataFolder, IReadOnlyList<string> fallbacks, Func<DateTimeOffset> now) : IErrorLog
{
    public const string FileName = "errors.log";
    public const string OldFileName = "errors.old.log";
    public const long MaxBytes = 1048576L;

    private readonly string? _dataFolder = dataFolder;
    private readonly IReadOnlyList<string> _fallbacks = fallbacks ?? throw new ArgumentNullException(nameof(fallbacks));
    private readonly Func<DateTimeOffset> _now = now ?? throw new ArgumentNullException(nameof(now));
    private readonly System.Threading.Lock _gate = new();

    /// <summary>The folders tried after the data folder: the user's folder, then one under TEMP.</summary>
    public static IReadOnlyList<string> KnownFallbacks => [JalmeTia.Core.Install.ProgramIdentity.UserFolder(),
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JalmeTia")];

    /// <summary>The log for the register: its data folder first, then the known fallbacks.</summary>
    public static FileErrorLog ForRegister(string dataFolder) => new FileErrorLog(dataFolder, KnownFallbacks, () => DateTimeOffset.Now);

    public string? Write(string? where, string plain, Exception? problem)
    {
        // A formatter throw must not take the log down with it: the entry then just names what went in.
        string entry;
        // _now runs inside this try, so a clock that throws also ends up in the fallback entry.
        try { entry = Why.LogEntry(_now(), where, plain, problem); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { entry = $"{where}: {plain} ({problem?.GetType().Name}; the entry could not be put together: {e.GetType().Name}){Environment.NewLine}"; }

        // The lock keeps two entries from interleaving and two writers from both rolling the file
        // over.
        lock (_gate)
        {
            // The data folder is never created here, only used if it already exists. Fallback
            // folders are created on demand.
            if (_dataFolder is not null && Directory.Exists(_dataFolder))
            { var written = TryAppend(_dataFolder, entry, make: false); if (written is not null) return written; }

            foreach (var folder in _fallbacks) { var written = TryAppend(folder, entry, make: true); if (written is not null) return written; }
        }
        return null;
    }

    /// <summary>Add the entry to the end of <c>folder/errors.log</c>, rolling the older one over first if it's past the size cap. Null if the folder can't be written (or doesn't exist).</summary>
    private static string? TryAppend(string folder, string entry, bool make)
    {
        try
        {
            if (make) Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, FileName);
            // The cap is checked before writing, so the file can go past 1 MiB by one entry. Only
            // one older file is kept, and each rollover replaces it.
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > MaxBytes)
                System.IO.File.Move(path, System.IO.Path.Combine(folder, OldFileName), true);
            bool fresh = !System.IO.File.Exists(path);
            // Append with shared access lets other processes read or rotate the log while it is
            // open.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (fresh && !OperatingSystem.IsWindows())
                System.IO.File.SetUnixFileMode(path, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
            stream.Write(new System.Text.UTF8Encoding(false).GetBytes(entry));
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }
}
