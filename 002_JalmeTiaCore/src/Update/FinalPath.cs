using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JalmeTia.Core.Update;

/// <summary>
/// The path that is actually behind an open handle: not the one it was opened through.
/// </summary>
/// <remarks>Windows and Linux; elsewhere there is no answer.</remarks>
public static class FinalPath
{
    public static string? Of(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (OperatingSystem.IsWindows())
        {
            return OfWindows(handle);
        }

        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        // The process's own descriptor is a link to what the handle has open.
        try
        {
            // On Linux, the process's own descriptor entry is a link to the file that is open.
            return new FileInfo($"/proc/self/fd/{handle.DangerousGetHandle()}").LinkTarget;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Two paths are one only when they are the same letter for letter once their ends are
    /// set right.
    /// </summary>
    /// <remarks>
    /// Name comparison is held to the platform's own: Windows ignores case at every step of a
    /// name, the others do not.
    /// </remarks>
    public static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    [SupportedOSPlatform("windows")]
    private static string? OfWindows(SafeFileHandle handle)
    {
        // 1024 characters is the most accepted; a longer final path makes the call return a length
        // at or over capacity and is treated as no answer.
        var buffer = new StringBuilder(1024);
        var length = NativeMethods.GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
        // Zero means the call failed; a length at or over the capacity means the buffer was too
        // small.
        if (length == 0 || length >= buffer.Capacity)
        {
            return null;
        }

        // Without flags the name comes back carrying the form the opening gave it: a drive's own
        // with a verbatim prefix on it, the shares' forms with theirs - and that prefix is not a
        // part of the file's name, so it is taken off before it is compared with one that never
        // carried it.
        var path = buffer.ToString();
        if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
        {
            // For example, \\?\UNC\srv\share\f becomes \\srv\share\f, keeping the two leading
            // backslashes of a share name.
            return @"\\" + path[8..];
        }

        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, int flags);
    }
}
