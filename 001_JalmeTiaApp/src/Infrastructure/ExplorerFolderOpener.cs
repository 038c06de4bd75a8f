using System.Diagnostics;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App.Infrastructure;

/// <summary>Opens a folder in File Explorer.</summary>
public sealed class ExplorerFolderOpener : IFolderOpener
{
    public void Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Explorer takes the folder as its one argument; the process is not waited for.
        using var explorer = Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path } });
    }
}
