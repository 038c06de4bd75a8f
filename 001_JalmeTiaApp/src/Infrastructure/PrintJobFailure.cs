using System.ComponentModel;
using System.Drawing.Printing;
using System.Printing;
using JalmeTia.Devices;
using JalmeTia.Devices.Printing;

namespace JalmeTia.App.Infrastructure;

/// <summary>What a print that failed inside Windows' printing is told as: the printer's own problem,
/// with the state it leaves the printer in, where Windows names one.</summary>
public static class PrintJobFailure
{
    /// <summary>The Windows error for a printer name this computer does not know.</summary>
    private const int InvalidPrinterName = 1801;

    /// <summary>A queue that is not installed becomes the offline problem, any other printing failure
    /// the printer's error; a drawing fault and a problem already told pass as they are.</summary>
    public static Exception Of(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure switch
        {
            InvalidPrinterException or Win32Exception { NativeErrorCode: InvalidPrinterName }
                => new PrinterProblemException(DeviceState.Offline, "is not installed on this computer", failure),
            Win32Exception or PrintSystemException
                => new PrinterProblemException(DeviceState.Error, "could not be printed on: " + failure.Message, failure),
            _ => failure,
        };
    }
}
