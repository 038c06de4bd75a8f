namespace JalmeTia.Devices.Drawers;

/// <summary>A HID device attached to this machine.</summary>
public sealed record HidDeviceInfo(ushort VendorId, ushort ProductId, string Name, int OutputReportLength)
{
    /// <summary>
    /// Ids print as four upper-case hex digits, e.g. 1234:00AB, with the name after a space only
    /// when it is not empty.
    /// </summary>
    public override string ToString() =>
        $"{VendorId:X4}:{ProductId:X4}{(Name.Length > 0 ? " " + Name : string.Empty)}";
}
