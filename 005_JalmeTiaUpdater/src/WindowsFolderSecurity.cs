using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace JalmeTia.Updater;

/// <summary>
/// The Windows half of the data folder's move (<see cref="JalmeTia.Core.Install.PhysicalFolderFiles"/>):
/// the access a data folder is given, the access that shuts ordinary logins out of one, and a
/// file's count of hard links.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsFolderSecurity
{
    /// <summary>
    /// A data folder: full access for SYSTEM and administrators, and read and write for the
    /// computer's users, who run the register - down the tree, nothing inherited (the P flag).
    /// </summary>
    private const string DataFolderAccess = "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1301bf;;;BU)";

    /// <summary>A shut folder: as a data folder, but the computer's users may only read it.</summary>
    private const string LockedAccess = "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;BU)";

    /// <summary>Gives <paramref name="root"/> and everything under it a data folder's access.</summary>
    public static void ReleaseAsDataFolder(string root) => Apply(root, DataFolderAccess);

    /// <summary>Takes write access to <paramref name="root"/> and everything under it from ordinary logins.</summary>
    public static void LockDown(string root) => Apply(root, LockedAccess);

    /// <summary>How many names the file at <paramref name="path"/> has on its volume.</summary>
    public static int HardLinks(string path)
    {
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!NativeMethods.GetFileInformationByHandle(handle, out var information))
            throw new IOException($"the hard links of {path} could not be counted", Marshal.GetHRForLastWin32Error());
        return (int)information.NumberOfLinks;
    }

    private static void Apply(string root, string sddl)
    {
        var access = new DirectorySecurity();
        access.SetSecurityDescriptorSddlForm(sddl);
        // Windows passes the inheritable entries down to what is already in the folder.
        new DirectoryInfo(root).SetAccessControl(access);
    }

    private static class NativeMethods
    {
        /// <summary>BY_HANDLE_FILE_INFORMATION, field for field; its FILETIMEs sit on 4-byte bounds.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct FileInformation
        {
            public uint FileAttributes;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
    }
}
