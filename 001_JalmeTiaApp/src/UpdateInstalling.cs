using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using JalmeTia.App.Infrastructure;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Update;

namespace JalmeTia.App;

/// <summary>Whether an update install in progress on this computer keeps the register shut. The
/// answer comes from the update outcomes this computer's registry holds and from its running
/// processes. A machine that cannot be asked says no.
///
/// Tell shows the notice a register gives meanwhile. With --message-file it writes the notice to
/// that file. Otherwise it shows a small topmost window that Enter or Esc closes and that closes
/// by itself after a while.</summary>
static class UpdateInstalling
{
    /// <summary>
    /// The process exit code used while an update keeps the register shut.
    /// </summary>
    public const int ExitCode = 5;

    /// <summary>How long the window waits before it closes by itself.</summary>
    public static readonly TimeSpan ClosesAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Off Windows, or when the registry or the process list cannot be read with one of the listed
    /// exceptions, the answer is false and the register is not held shut.
    /// </summary>
    public static bool Now()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return HandOver.KeepsARegisterShut(HandOver.OnThisComputer(
                new RegistryUpdateOutcomes().Read(),
                AppContext.BaseDirectory,
                new ThisComputersProcesses(),
                DateTimeOffset.UtcNow));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                    or InvalidOperationException or System.ComponentModel.Win32Exception
                                    or System.Security.SecurityException)
        {
            return false;
        }
    }

    public static void Tell(string[] args)
    {
        // With --message-file the notice goes into that file instead of a window.
        int at = Array.IndexOf(args, "--message-file");
        // A trailing --message-file with no path after it is ignored, and the window is shown
        // instead.
        string? file = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        if (file != null)
        {
            File.WriteAllText(file,
                $"An update is being installed. The register opens again by itself when it is done - in a minute or two.{Environment.NewLine}");
            return;
        }

        var key = new TextBlock { Text = "Enter", FontWeight = FontWeights.Bold, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center };
        key.SetResourceReference(TextBlock.ForegroundProperty, "KeyBrush");
        var ok = new Button
        {
            Content = new StackPanel { Children = { key,
                new TextBlock { Text = "OK", HorizontalAlignment = HorizontalAlignment.Center } } },
            IsDefault = true, IsCancel = true, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Screen readers announce "OK" rather than the stacked "Enter" and "OK" text blocks.
        AutomationProperties.SetName(ok, "OK");
        AutomationProperties.SetAcceleratorKey(ok, "Enter");
        var closes = new TextBlock
        {
            Text = "Esc also closes it. It closes by itself in "
                   + ClosesAfter.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " seconds.",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0),
        };
        closes.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");

        var buttons = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        // The dock is set before the button is added. With LastChildFill false, the note does not
        // stretch and sits to the left.
        DockPanel.SetDock(ok, Dock.Right);
        buttons.Children.Add(ok);
        buttons.Children.Add(closes);

        var window = new Window
        {
            Title = WindowTitles.For("GT-Mall-Manager"),
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = "An update is being installed. The register opens again by itself when it is done - in a minute or two.", TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 420 },
                    buttons,
                },
            },
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true,
        };
        AutomationProperties.SetHelpText(window, "An update is being installed. The register opens again by itself when it is done - in a minute or two.");
        ok.Click += (_, _) => window.Close();

        // It closes by itself after a while, for when nobody answers it.
        var closeBySelf = new System.Windows.Threading.DispatcherTimer { Interval = ClosesAfter };
        // Stops itself before closing, so one tick closes the window once.
        closeBySelf.Tick += (_, _) => { closeBySelf.Stop(); window.Close(); };
        // The countdown starts only when the window has loaded, so the full time runs while the
        // window is visible.
        window.Loaded += (_, _) => { ok.Focus(); closeBySelf.Start(); };

        window.ShowDialog();
        // Stops the timer after a manual close, so no later tick runs.
        closeBySelf.Stop();
    }
}
