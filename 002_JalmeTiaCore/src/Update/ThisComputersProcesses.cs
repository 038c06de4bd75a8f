/*
 * Lists processes by id or by name as RunningProcess records of id, program path and start time,
 * all built by one shared Read step. Find turns a process that no longer exists into a record with
 * a null path and start. Named disposes each Process once it has been read. On Windows the path
 * comes from kernel32 through a handle with limited query access. On other systems it comes from
 * the main module, and a failed read gives null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JalmeTia.Core.Update;

/// <summary>The processes running on this computer, as the operating system lists them.</summary>
/// <remarks>
/// On Windows a process's program file is read with the least access Windows grants, so a
/// register running as its user still sees what an installer running as SYSTEM runs.
/// </remarks>
public sealed class ThisComputersProcesses : IRunningProcesses
{
    /// <summary>PROCESS_QUERY_LIMITED_INFORMATION.</summary>
    private const int QueryLimitedInformation = 0x1000;

    /// <inheritdoc/>
    public RunningProcess Find(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, and the filter
            // below catches it.
            using var process = Process.GetProcessById(processId);
            return Read(process);
        }
        catch (Exception gone) when (gone is ArgumentException or InvalidOperationException)
        {
            // No such process: nothing it runs, and no start.
            return new RunningProcess(processId, null, null);
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<RunningProcess> Named(string name)
    {
        var found = new List<RunningProcess>();
        foreach (var process in Process.GetProcessesByName(name))
        {
            // Each Process is disposed once read, so the list keeps only the records built from
            // it.
            using (process)
            {
                found.Add(Read(process));
            }
        }

        return found;
    }

    private static RunningProcess Read(Process process)
    {
        DateTimeOffset? started;
        try
        {
            // StartTime is in local time, and DateTimeOffset gives it the local offset; denied
            // access or an exited process throws, and the start is left null instead of failing
            // the whole list.
            started = new DateTimeOffset(process.StartTime);
        }
        catch (Exception unread) when (unread is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            started = null;
        }

        return new RunningProcess(process.Id, PathOf(process), started);
    }

    private static string? PathOf(Process process)
    {
        if (OperatingSystem.IsWindows())
        {
            return ImageOf(process.Id);
        }

        try
        {
            // MainModule can be null, and reading it can throw when access is refused; either way
            // the path is null.
            return process.MainModule?.FileName;
        }
        catch (Exception unread) when (unread is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? ImageOf(int processId)
    {
        // A refused or exited process gives an invalid handle, and the path is then null.
        using var handle = NativeMethods.OpenProcess(QueryLimitedInformation, false, processId);
        if (handle.IsInvalid)
        {
            return null;
        }

        // The length goes in as the buffer's 1024 characters and comes back as the count written,
        // so ToString trims to the path; a longer path makes the call fail and gives null.
        var name = new StringBuilder(1024);
        var length = name.Capacity;
        return NativeMethods.QueryFullProcessImageName(handle, 0, name, ref length) ? name.ToString(0, length) : null;
    }

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern SafeProcessHandle OpenProcess(int access, bool inherit, int processId);

        /// <summary>
        /// The entry point names the wide-character variant, to match CharSet.Unicode under
        /// ExactSpelling.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder name, ref int size);
    }
}
