using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;

namespace JalmeTia.Data;

/// <summary>
/// The security log -- <c>security.log</c>, next to the other local files: who signed in, who didn't, and at which station.
/// </summary>
public sealed class FileSecurityLog : ISecurityLog
{
    public const string FileName = "security.log";

    /// <summary>How many times a write is tried before the entry is given up.</summary>
    private const int Attempts = 3;

    private readonly System.Threading.Lock _gate = new();

    public FileSecurityLog(string path) => FilePath = path;

    /// <summary>Same folder, same name -- from whichever data folder has been decided on elsewhere.</summary>
    public static FileSecurityLog In(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        return new FileSecurityLog(System.IO.Path.Combine(dataFolder, FileName));
    }

    public string FilePath { get; }

    public void Record(SecurityEvent securityEvent)
    {
        ArgumentNullException.ThrowIfNull(securityEvent);

        // The invariant format keeps timestamps the same whatever the machine's culture, with the
        // UTC offset included.
        var line = FormattableString.Invariant($"{securityEvent.At:yyyy-MM-dd HH:mm:ss zzz}  {securityEvent.Station}  {securityEvent.What}") + Environment.NewLine;

        lock (_gate)
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // The folder is created on every attempt so that a write still succeeds if the
                    // folder is deleted between entries.
                    var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath));
                    Directory.CreateDirectory(folder!);
                    bool fresh = !System.IO.File.Exists(FilePath);

                    var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                    using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    // The owner-only mode is set only on a file this call created; an existing
                    // file keeps its mode.
                    if (fresh && !OperatingSystem.IsWindows())
                        System.IO.File.SetUnixFileMode(FilePath,
                            System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
                    stream.Write(bytes);
                    return;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // After the third failed try the entry is lost with no error, so recording
                    // never throws for an IO problem.
                    if (attempt >= Attempts) return;                       // given up: the entry is dropped
                    // The waits are 20ms, then 40ms.
                    Thread.Sleep(20 * attempt);                              // the file may be held for a moment by another writer
                }
            }
    }
}
