using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.DependencyInjection;
using JalmeTia.Core;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Setup;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// What this build runs on, what it runs under, and which .NET carries it,
/// all as reported by the runtime. The Windows name is worked out from the
/// reported version number.
/// </summary>
/// <param name="DotNet">The runtime's own description and the process's bits.</param>
/// <param name="OperatingSystem">The Windows name and the system's bits, or
/// the runtime's own description of any other system and its bits.</param>
/// <param name="RuntimeVersion">The runtime's own version, three parts.</param>
public sealed record AboutRuntime(string DotNet, string OperatingSystem, string RuntimeVersion)
{
    /// <summary>The build this process is running.</summary>
    public static AboutRuntime Current { get; } = new(
        string.Concat(
            RuntimeInformation.FrameworkDescription,
            ", ",
            AboutWords.Bits(RuntimeInformation.ProcessArchitecture)),
        System.OperatingSystem.IsWindows()
            ? string.Concat(
                AboutWords.WindowsName(Environment.OSVersion.Version),
                ", ",
                AboutWords.Bits(RuntimeInformation.OSArchitecture))
            : string.Concat(
                RuntimeInformation.OSDescription,
                ", ",
                AboutWords.Bits(RuntimeInformation.OSArchitecture)),
        Environment.Version.ToString(3));
}
