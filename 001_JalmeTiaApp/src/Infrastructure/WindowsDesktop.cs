using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App.Infrastructure;

/// <summary>The Windows desktop: links open in the default browser, text goes to the clipboard,
/// and the program's own files sit beside the program.</summary>
public sealed class WindowsDesktop : IDesktop
{
    public bool OpenLink(Uri page)
    {
        ArgumentNullException.ThrowIfNull(page);
        try
        {
            // The shell hands the address to whatever opens links on this computer.
            using var browser = Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    public bool Copy(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false; // Another program holds the clipboard.
        }
    }

    public string ProgramFile(string name) => Path.Combine(AppContext.BaseDirectory, name);
}
