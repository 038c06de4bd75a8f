using JalmeTia.Core.Install;
using JalmeTia.Core.Security;

namespace JalmeTia.Devices.Fakes;

/// <summary>
/// What the simulated devices share: the folder they write into (each device a folder of its
/// own under it), the renderer that draws what they print as pictures, and the clock their
/// files and log lines are stamped by. An empty folder keeps nothing.
/// </summary>
public sealed record SimulatedDeviceContext(string Folder, IDocumentRenderer? Renderer, Func<DateTimeOffset> Now)
{
    /// <summary>The default folder of the simulated devices, under the program's documents folder.</summary>
    public static string DocumentsFolder => Path.Combine(ProgramIdentity.DocumentsFolder(), "Simulated devices");

    /// <summary>Devices that write nothing and draw nothing, for one built without a context.</summary>
    public static SimulatedDeviceContext None { get; } = new(string.Empty, null, () => DateTimeOffset.Now);

    /// <summary>What a simulated device's secret options are opened with.</summary>
    public ISecretProtector Secrets { get; init; } = NoSecretProtector.Instance;
}
