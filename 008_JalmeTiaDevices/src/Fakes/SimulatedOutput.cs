using System.Globalization;
using System.Text;

namespace JalmeTia.Devices.Fakes;

/// <summary>
/// The folder a simulated device or service writes into instead of the real thing: one
/// folder per day, each file named by the time it was written, and a log of one line per
/// thing done. Nothing in it is read back as a real document.
/// </summary>
public sealed class SimulatedOutput
{
    /// <summary>The per-day log file.</summary>
    public const string LogName = "devices.log";

    /// <summary>Characters Windows does not take in a file name, on any system this runs on.</summary>
    private static readonly char[] NotInNames = [.. Path.GetInvalidFileNameChars().Union("<>:\"/\\|?*")];

    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();

    public SimulatedOutput(string root, Func<DateTimeOffset> now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(now);
        Root = root;
        _now = now;
    }

    /// <summary>The folder everything goes under.</summary>
    public string Root { get; }

    /// <summary>Today's folder, e.g. <c>2026-03-14</c> under <see cref="Root"/>; made when first asked for.</summary>
    public string DayFolder
    {
        get
        {
            var day = Path.Combine(Root, _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(day);
            return day;
        }
    }

    /// <summary>The time a file's name starts with, e.g. <c>14-03-22</c>, so a day's files list in order.</summary>
    public string Stamp => _now().ToString("HH-mm-ss", CultureInfo.InvariantCulture);

    /// <summary>Writes <paramref name="text"/> into today's folder and returns the file's path.</summary>
    public string WriteText(string name, string extension, string text) =>
        Write(name, extension, path => File.WriteAllText(path, text, new UTF8Encoding(false)));

    /// <summary>Writes <paramref name="bytes"/> into today's folder and returns the file's path.</summary>
    public string WriteBytes(string name, string extension, byte[] bytes) =>
        Write(name, extension, path => File.WriteAllBytes(path, bytes));

    /// <summary>Adds a line to today's log, e.g. <c>14:03:22  Card terminal: request 1042 ...</c>.</summary>
    public void Log(string source, string text)
    {
        var line = string.Create(CultureInfo.InvariantCulture, $"{_now():HH:mm:ss}  {source}: {text}{Environment.NewLine}");
        lock (_gate)
        {
            File.AppendAllText(Path.Combine(DayFolder, LogName), line, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// A name Windows cannot hold gets underscores for the characters it refuses; a name already
    /// taken today gets " (2)", " (3)" and so on, so nothing written is ever overwritten.
    /// </summary>
    private string Write(string name, string extension, Action<string> write)
    {
        var safe = new string([.. name.Select(c => NotInNames.Contains(c) ? '_' : c)]).Trim();
        lock (_gate)
        {
            var folder = DayFolder;
            var path = Path.Combine(folder, safe + extension);
            for (var copy = 2; File.Exists(path); copy++)
            {
                path = Path.Combine(folder, string.Create(CultureInfo.InvariantCulture, $"{safe} ({copy}){extension}"));
            }
            write(path);
            return path;
        }
    }
}
