/*
 * Lists the kinds of device and the states a device can be in.
 */
namespace JalmeTia.Devices;

public enum DeviceKind
{
    ReceiptPrinter,
    CashDrawer,
    PaymentTerminal,
    ReportPrinter,
    CheckPrinter,
}

public enum DeviceState
{
    Ready,
    Offline,
    Error,
    NotConfigured,
}
