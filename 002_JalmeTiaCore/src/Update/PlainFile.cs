using Microsoft.Win32.SafeHandles;

namespace JalmeTia.Core.Update;

/// <summary>Opens a file for reading only when what it opens is a plain file.</summary>
public static class PlainFile
{
    /// <summary>
    /// The file, opened for reading, or <c>null</c> with <paramref name="problem"/> saying what was
    /// opened instead. Whether the name led somewhere else is the caller's check on the handle
    /// (<see cref="FinalPath"/>).
    /// </summary>
    public static SafeFileHandle? Open(string path, out string problem)
    {
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var attributes = File.GetAttributes(handle);
        problem = (attributes & FileAttributes.Directory) != 0 ? "a folder"
            : (attributes & FileAttributes.ReparsePoint) != 0 ? "a link"
            : (attributes & FileAttributes.Device) != 0 ? "a device"
            : string.Empty;
        if (problem.Length == 0)
        {
            return handle;
        }

        handle.Dispose();
        return null;
    }
}
