using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// USB HID devices through Windows' HID class driver: the devices plugged in, an output
/// report written to one (by interrupt pipe or control pipe), an input report read from one.
/// A device is found by its vendor and product ids and opened for that one call.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsHid
{
    /// <summary>
    /// Present: only devices plugged in now, not every one Windows has seen.
    /// </summary>
    private const uint Present = 0x02;          // DIGCF_PRESENT
    private const uint DeviceInterface = 0x10;  // DIGCF_DEVICEINTERFACE
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    /// <summary>
    /// FILE_SHARE_READ | FILE_SHARE_WRITE: the open does not shut other programs out, and does not
    /// fail because another program shares the device.
    /// </summary>
    private const uint ShareReadWrite = 0x03;
    private const uint OpenExisting = 3;

    /// <summary>
    /// Every HID device that answers HidD_GetAttributes. One whose capabilities cannot be read is
    /// still listed, with an output report length of 0.
    /// </summary>
    public static IReadOnlyList<HidDeviceInfo> Devices()
    {
        var found = new List<HidDeviceInfo>();
        foreach (var path in Paths())
        {
            // Opened for no access: enough to read what it is, even while another program holds it.
            using var handle = NativeMethods.CreateFile(path, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (!handle.IsInvalid && Describe(handle) is { } info)
            {
                found.Add(info);
            }
        }
        return found;
    }

    /// <summary>Writes the report, padded with zeros to the device's output report length.</summary>
    public static void Write(ushort vendorId, ushort productId, byte[] report, HidSend send)
    {
        var (handle, caps) = Find(vendorId, productId);
        using (handle)
        {
            // A short report is padded, never cut. For example, a 3-byte report to a device with
            // 9-byte output reports goes as 9 bytes: the 3, then 6 zeros. A longer report goes
            // whole.
            var padded = new byte[Math.Max(report.Length, caps.OutputReportByteLength)];
            report.CopyTo(padded, 0);
            if (send == HidSend.Control)
            {
                if (!NativeMethods.HidD_SetOutputReport(handle, padded, padded.Length))
                {
                    throw Refused(vendorId, productId, "took no output report on the control pipe");
                }
                return;
            }
            // A buffer size of 1 leaves nothing held back, so the whole report reaches the handle
            // in this one write. It is not async because the handle was opened without overlapped
            // I/O (flags 0).
            using var stream = new FileStream(handle, FileAccess.Write, 1, false);
            stream.Write(padded);
        }
    }

    /// <summary>Reads the input report <paramref name="reportId"/>: byte 0 is the id, the data after it.</summary>
    public static byte[] Read(ushort vendorId, ushort productId, byte reportId)
    {
        var (handle, caps) = Find(vendorId, productId);
        using (handle)
        {
            // At least 2 bytes, the id and one data byte, even when the capabilities give an input
            // length of 0.
            var report = new byte[Math.Max(2, (int)caps.InputReportByteLength)];
            // Byte 0 tells the driver which input report to fetch.
            report[0] = reportId;
            return NativeMethods.HidD_GetInputReport(handle, report, report.Length)
                ? report
                : throw Refused(vendorId, productId, string.Create(CultureInfo.InvariantCulture, $"gave no input report {reportId:X2}"));
        }
    }

    /// <summary>The first plugged-in device with these ids, opened to read and write.</summary>
    private static (SafeFileHandle Handle, HidpCaps Caps) Find(ushort vendorId, ushort productId)
    {
        foreach (var path in Paths())
        {
            // The matching handle goes to the caller, who disposes it. Every other handle is
            // disposed below.
            var handle = NativeMethods.CreateFile(path, GenericRead | GenericWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // A device with the right ids whose capabilities cannot be read is passed over, and
            // the search goes on.
            if (!handle.IsInvalid && Describe(handle) is { } info && info.VendorId == vendorId && info.ProductId == productId
                && Caps(handle) is { } caps)
            {
                return (handle, caps);
            }
            handle.Dispose();
        }
        // A device that another program holds without sharing fails CreateFile, so it lands here
        // too.
        throw new DrawerPortException(string.Create(CultureInfo.InvariantCulture,
            $"No USB device {vendorId:X4}:{productId:X4} is plugged into this computer (or another program holds it)."));
    }

    /// <summary>
    /// Call this straight after the failed native call, while the last Win32 error is still that
    /// call's. Only the two report calls set it.
    /// </summary>
    private static DrawerPortException Refused(ushort vendorId, ushort productId, string what) =>
        new(string.Create(CultureInfo.InvariantCulture,
            $"The USB device {vendorId:X4}:{productId:X4} {what} (Windows error {Marshal.GetLastWin32Error()})."));

    private static HidDeviceInfo? Describe(SafeFileHandle handle)
    {
        // Size has to be filled in before the call. The driver checks it against the struct it
        // writes.
        var attributes = new HiddAttributes { Size = Marshal.SizeOf<HiddAttributes>() };
        if (!NativeMethods.HidD_GetAttributes(handle, ref attributes))
        {
            return null;
        }
        // 127 chars is 254 bytes; the call takes the length in bytes. Characters it does not fill
        // stay '\0' and are trimmed off.
        var name = new char[127];
        var product = NativeMethods.HidD_GetProductString(handle, name, name.Length * sizeof(char))
            ? new string(name).TrimEnd('\0').Trim()
            : string.Empty;
        return new HidDeviceInfo(attributes.VendorId, attributes.ProductId, product, Caps(handle)?.OutputReportByteLength ?? 0);
    }

    private static HidpCaps? Caps(SafeFileHandle handle)
    {
        // Preparsed data is owned by the caller of HidD_GetPreparsedData and must be handed back
        // with HidD_FreePreparsedData.
        if (!NativeMethods.HidD_GetPreparsedData(handle, out var preparsed))
        {
            return null;
        }
        try
        {
            // HIDP_STATUS_SUCCESS.
            return NativeMethods.HidP_GetCaps(preparsed, out var caps) == 0x00110000 ? caps : null;
        }
        finally
        {
            // Freed even when HidP_GetCaps fails or throws.
            NativeMethods.HidD_FreePreparsedData(preparsed);
        }
    }

    /// <summary>The device paths of every HID device plugged in.</summary>
    private static List<string> Paths()
    {
        var paths = new List<string>();
        NativeMethods.HidD_GetHidGuid(out var hid);
        // DeviceInterface: the set holds interfaces of the HID class GUID, whose details carry the
        // paths CreateFile opens.
        var set = NativeMethods.SetupDiGetClassDevs(ref hid, IntPtr.Zero, IntPtr.Zero, Present | DeviceInterface);
        // INVALID_HANDLE_VALUE. No set means no devices, not an error.
        if (set == new IntPtr(-1))
        {
            return paths;
        }
        try
        {
            // Size must count the trailing IntPtr, so it differs between 32-bit and 64-bit.
            // Marshal.SizeOf gives the right one for this process.
            var data = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
            // The loop ends at the first false: no more interfaces, or a failure. Either way the
            // paths found so far are kept.
            for (uint index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hid, index, ref data); index++)
            {
                // This first call has no buffer and only learns the size needed. Its false return
                // is expected and not checked.
                NativeMethods.SetupDiGetDeviceInterfaceDetail(set, ref data, IntPtr.Zero, 0, out var needed, IntPtr.Zero);
                var detail = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // The detail's own size field: 8 on 64-bit Windows, 6 on 32-bit (a DWORD and one WCHAR, packed).
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(set, ref data, detail, needed, out _, IntPtr.Zero)
                        && Marshal.PtrToStringUni(detail + 4) is { Length: > 0 } path)
                    {
                        paths.Add(path);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        finally
        {
            // Destroyed even when reading a path throws.
            NativeMethods.SetupDiDestroyDeviceInfoList(set);
        }
        return paths;
    }

    /// <summary>
    /// Must match SP_DEVICE_INTERFACE_DATA field for field. The API fills it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public int Size;
        public Guid InterfaceClass;
        public int Flags;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HiddAttributes
    {
        public int Size;
        public ushort VendorId;
        public ushort ProductId;
        public ushort Version;
    }

    /// <summary>
    /// 32 ushorts (64 bytes) in all: the five read here and 27 after them. HidP_GetCaps writes
    /// every one, so the array must stay that long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidpCaps
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;

        /// <summary>Seventeen reserved words and the ten counts after them, not read here.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
        public ushort[] Rest;
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Loaded only from the system folder, never from the program's folder or the working
        /// folder.
        /// </summary>
        [DllImport("hid.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern void HidD_GetHidGuid(out Guid hidGuid);

        /// <summary>
        /// The HidD_ calls return a one-byte BOOLEAN, hence U1. The SetupDi calls return a
        /// four-byte BOOL.
        /// </summary>
        [DllImport("hid.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool HidD_GetAttributes(SafeFileHandle device, ref HiddAttributes attributes);

        [DllImport("hid.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool HidD_GetProductString(SafeFileHandle device, [Out] char[] buffer, int bufferBytes);

        [DllImport("hid.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr preparsed);

        [DllImport("hid.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool HidD_FreePreparsedData(IntPtr preparsed);

        /// <summary>
        /// Returns an NTSTATUS, compared against HIDP_STATUS_SUCCESS by its caller.
        /// </summary>
        [DllImport("hid.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int HidP_GetCaps(IntPtr preparsed, out HidpCaps caps);

        [DllImport("hid.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool HidD_SetOutputReport(SafeFileHandle device, byte[] report, int length);

        [DllImport("hid.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool HidD_GetInputReport(SafeFileHandle device, [In, Out] byte[] report, int length);

        /// <summary>
        /// The W entry point is named exactly; with ExactSpelling no A/W suffix is looked for.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr deviceInfo, ref Guid interfaceClass, uint index, ref DeviceInterfaceData data);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterfaceData data, IntPtr detail, uint detailSize, out uint requiredSize, IntPtr deviceInfo);

        [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    }
}
