using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices.Fakes;

/// <summary>
/// What every simulated device shares: it says it is simulated, keeps a status that only it
/// changes, and writes what it is sent into a folder of its own instead of onto paper or a
/// card network - the folder its settings name, else its own under the simulated devices'
/// folder, else none at all.
/// </summary>
public abstract class FakeDevice : IDevice
{
    /// <summary>Where the device writes; empty for its own folder under the simulated devices' folder.</summary>
    public static readonly PluginOptionDescriptor FolderOption = new(
        "folder", "Folder", PluginOptionType.Folder, string.Empty, null,
        "Where this simulated device writes what it is sent, one folder per day. Empty: its own folder under the simulated devices' folder.");

    private readonly SimulatedOutput? _output;
    private DeviceStatus _status;

    protected FakeDevice(DeviceKind kind, string displayName, PluginOptions options, SimulatedDeviceContext? context)
    {
        ArgumentNullException.ThrowIfNull(options);
        Kind = kind;
        DisplayName = displayName;
        Context = context ?? SimulatedDeviceContext.None;
        var chosen = options.Get(FolderOption).Trim();
        var folder = chosen.Length > 0 ? chosen
            : Context.Folder.Length > 0 ? Path.Combine(Context.Folder, displayName)
            : string.Empty;
        _output = folder.Length > 0 ? new SimulatedOutput(folder, Context.Now) : null;
        _status = new DeviceStatus(DeviceState.Ready, folder.Length > 0 ? $"ready (simulated, into {folder})" : "ready (simulated)");
    }

    public DeviceKind Kind { get; }

    public string DisplayName { get; }

    public DeviceStatus Status => _status;

    public bool IsSimulated => true;

    public event EventHandler? StatusChanged;

    /// <summary>The folder, renderer, clock and secrets the device was built with.</summary>
    protected SimulatedDeviceContext Context { get; }

    /// <summary>The device's folder. Read it inside <see cref="Record"/>, which runs only when there is one.</summary>
    protected SimulatedOutput Output => _output!;

    protected void SetStatus(DeviceState state, string message)
    {
        var status = new DeviceStatus(state, message);
        if (status == _status)
        {
            return;
        }
        _status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes the device's record - a log line, a slip beside it - when it has a folder. The record
    /// is a trace, not the answer: a folder that cannot be written leaves it out and nothing else.
    /// </summary>
    protected void Record(Action write)
    {
        ArgumentNullException.ThrowIfNull(write);
        if (_output is null)
        {
            return;
        }
        try
        {
            write();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The trace is lost; what the device answered stands.
        }
    }

    /// <summary>
    /// A printer's job: the document kept in the folder as its text, and as the pages the renderer
    /// draws of it when there is a renderer, with a log line naming the file. For a printer the file
    /// is the paper, so a folder that cannot be written fails the job.
    /// </summary>
    protected DeviceResult Print(string what, string text, Func<IDocumentRenderer, RenderedDocument> render)
    {
        ArgumentNullException.ThrowIfNull(render);
        if (_output is null)
        {
            return DeviceResult.Ok($"{DisplayName}: {what} printed (simulated; nothing kept).");
        }
        try
        {
            var name = $"{_output.Stamp} {what}";
            var path = _output.WriteText(name, ".txt", text);
            if (Context.Renderer is { } renderer)
            {
                var drawn = render(renderer);
                for (var page = 0; page < drawn.Pages.Count; page++)
                {
                    _output.WriteBytes(drawn.Pages.Count == 1 ? name : $"{name} page {page + 1}", ".png", drawn.Pages[page]);
                }
                if (drawn.Xps is { } xps)
                {
                    _output.WriteBytes(name, ".xps", xps);
                }
            }
            _output.Log(DisplayName, $"{what} -> {path}");
            return DeviceResult.Ok($"{DisplayName}: {what} printed into {Path.GetDirectoryName(path)}.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return DeviceResult.Failed($"{DisplayName}: {what} was not printed - {ex.Message}");
        }
    }
}
