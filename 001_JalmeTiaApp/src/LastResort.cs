/*
 * Turns fatal problems from anywhere in the program into a log entry, one message and exit code 4.
 * Install must run first: it records the arguments, points the error log at the data folder and
 * hooks the dispatcher, other-thread and unobserved-task exception sources. On the screen's
 * thread, a refusal from a retired register or one that is behind is logged and shown while the
 * program stays open; everything else goes to Close. Close shows its message through a message
 * file, standard error for tools without a window, or a message box that may offer an update from
 * the checker FirstRunSetup publishes in Updates.
 */
using System.Windows;
using System.Windows.Threading;
using JalmeTia.Data;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.App.Infrastructure;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Site;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.App;

/// <summary>The end of every road a run can end on: a fatal problem from anywhere in the program
/// is written where nothing can take it away, then the program closes, with that file named in the
/// box. Idempotent; safe to call when two things fail at once.</summary>
internal static class LastResort
{
    /// <summary>
    /// A first argument in this list marks a run without a window: Close writes to standard error
    /// and KeepRunning shows nothing.
    /// </summary>
    private static readonly string[] HeadlessTools =
	{
		"--print-test",
		"--secret-selftest",
		"--tpm-selftest",
		"--data-check",
		"--clock-check"
	};

    /// <summary>
    /// Empty until Install, so before then no message file or data folder is found.
    /// </summary>
    private static string[] _args = Array.Empty<string>();

    /// <summary>
    /// A log for a null folder stands in until Install replaces it with one for the data folder, so
    /// a problem before Install is still written somewhere.
    /// </summary>
    private static IErrorLog _log = FileErrorLog.ForRegister(null);

    /// <summary>
    /// 0 until the first Close atomically sets it to 1.
    /// </summary>
    private static int _closing;

    /// <summary>
    /// Every fatal close ends the process with this code.
    /// </summary>
    public const int ExitCode = 4;

    public static IErrorLog Log => _log;

    /// <summary>The register's update checker, once the program has one; with it, a failure box can look for
    /// an update the way startup does.</summary>
    public static IUpdateDesk? Updates { get; set; }

    /// <summary>
    /// Throws for a null app; null args are kept as an empty array.
    /// </summary>
    public static void Install(Application app, string[] args)
    {
        if (app == null)
        {
            throw new ArgumentNullException("app");
        }
        _args = args ?? Array.Empty<string>();
        // DataFolder returns null when the command line is rejected, so the log still gets a
        // location.
        _log = FileErrorLog.ForRegister(DataFolder(_args));
        // Each line skipped while reading the entry log is written to the error log wrapped in an
        // InvalidDataException, and reading goes on.
        LogReaders.Skipped = delegate (string line)
        {
            InvalidDataException ex = new(line);
            _log.Write("Reading the entry log", line, ex);
        };
        app.DispatcherUnhandledException += delegate (object _, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking it handled stops WPF's own shutdown; the branches below decide whether the
            // program closes.
            e.Handled = true;
            if (ReadOnlyRegister.Refusal(e.Exception) is RegisterRetiredException retired)
            {
                KeepRunning(retired, e.Exception);
            }
            else if (RegisterBehind.Find(e.Exception) is RegisterBehindException register)
            {
                KeepRunning(RegisterBehind.KeptRunning(register), RegisterBehind.TitleFor(register), e.Exception);
            }
            else
            {
                Close("Unhandled on the screen's thread", e.Exception);
            }
        };
        // The exception object need not be an Exception, so anything else is wrapped to give Close
        // one.
        AppDomain.CurrentDomain.UnhandledException += delegate (object _, UnhandledExceptionEventArgs e)
        {
            Close("Unhandled on another thread", e.ExceptionObject as Exception ?? new InvalidOperationException($"{e.ExceptionObject}"));
        };
        // These are only logged; SetObserved marks the exception as observed so the runtime does
        // not act on it further.
        TaskScheduler.UnobservedTaskException += delegate (object? _, UnobservedTaskExceptionEventArgs e)
        {
            _log.Write("Work not waited for (logged only)", Problems.Plain(e.Exception), e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>Starts a piece of screen work that nothing in the program will wait for; a fatal
    /// problem from it goes to <see cref="Close(string,Exception)" />.</summary>
    public static void Run(Dispatcher dispatcher, string what, Func<Task> work)
    {
        if (dispatcher == null)
        {
            throw new ArgumentNullException("dispatcher");
        }
        // The work is queued on the dispatcher and nothing awaits it; any exception it throws goes
        // to Close.
        dispatcher.InvokeAsync(async delegate
        {
            try
            {
                await work();
            }
            catch (Exception problem)
            {
                Close(what, problem);
            }
        });
    }

    /// <summary>Writes the problem where it survives, then closes the program with <see cref="ExitCode" />,
    /// naming the file in one box. Idempotent: a problem during the closing does not make another window.</summary>
    public static void Close(string where, Exception problem)
    {
        // The log is written before the check below, so every call's problem is recorded, even the
        // second of two failures arriving together.
        string what = Problems.Plain(problem);
        string text = _log.Write(where, what, problem);
        // Exchange returns the old value: only the first caller sees 0 and goes on to show a
        // message and exit.
        if (Interlocked.Exchange(ref _closing, 1) == 1)
        {
            return;
        }
        string message = Problems.Closing(what, Problems.Detail(problem), text);
        try
        {
            string? messageFile;
            // A message file takes precedence over standard error and the box, in that order.
            if ((messageFile = MessageFile(_args)) != null)
            {
                File.WriteAllText(messageFile, message + Environment.NewLine);
            }
            else if (_args.Length != 0 && HeadlessTools.Contains(_args[0], StringComparer.Ordinal))
            {
                Console.Error.WriteLine(message);
            }
            else
            {
                ShowClosing(message);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.Write(where, "The message about the problem above could not be shown either.", error);
        }
        finally
        {
            // Exit runs in finally, so the program ends even when showing the message threw an
            // exception the filter does not catch.
            Environment.Exit(ExitCode);
        }
    }

    private static void ShowClosing(string message)
    {
        string caption = WindowTitles.For("GALBERIX-Mall-Manager - a problem");
        (UpdateChecker, IDisposable)? checkerAndSweep = null;
        try
        {
            IUpdateDesk? updates = null;
            string? offer = null;
            try
            {
                // A checker of its own is built only when none is published and the data folder
                // resolves; only that one is disposed below.
                if (Updates == null && DataFolder(_args) is { } folder)
                {
                    checkerAndSweep = UnsignedUpdates.For(folder);
                }
                updates = Updates ?? (checkerAndSweep.HasValue ? checkerAndSweep.Value.Item1 : null);
                message = CrashUpdate.WithOutcome(message, updates);
                // An offer is made only when Find returns an update within CheckLimit.
                if (updates != null && CrashUpdate.Find(updates, CrashUpdate.CheckLimit) is { } offered)
                {
                    offer = CrashUpdate.Offer(offered);
                }
            }
            catch (Exception error)
            {
                // Any failure while looking leaves the box plain rather than losing it.
                _log.Write("The problem box's update offer", "An update could not be looked for; the box is shown without it.", error);
                offer = null;
            }
            if (updates == null || offer == null)
            {
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // No is the default button, so pressing Enter closes without updating.
            if (MessageBox.Show(message + Environment.NewLine + Environment.NewLine + offer, caption, MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
			UpdateStart start;
			try
			{
				start = CrashUpdate.Start(updates, CrashUpdate.StartLimit);
			}
			catch (Exception error)
			{
				_log.Write("The problem box's update offer", "The update could not be started.", error);
				// A failed start becomes a not-started result, so the same warning path below
				// reports it.
				start = new UpdateStart(false, "The update could not be started, so the program closes without it. Install it from GALBERIX's site (gtmallmanager.com, Download), or ask GALBERIX.");
			}
			// When the update did start nothing more is shown and Close goes on to exit.
			if (!start.Started)
            {
                MessageBox.Show(start.Said, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
        finally
        {
            if (checkerAndSweep.HasValue)
            {
                try
                {
                    checkerAndSweep.Value.Item2.Dispose();
                }
                catch (Exception error) when (!(error is OutOfMemoryException))
                {
                    _log.Write("The problem box's update offer", "Its connection to GALBERIX's site could not be closed.", error);
                }
            }
        }
    }

    private static void KeepRunning(RegisterRetiredException retired, Exception problem)
    {
        // A retired register always uses this fixed title.
        KeepRunning(ReadOnlyRegister.KeptRunning(retired), "This register is no longer active", problem);
    }

    /// <summary>A write refused reached the last resort: it is logged and shown, and the program stays open.</summary>
    private static void KeepRunning(string said, string title, Exception problem)
    {
        // Logged first, so the refusal is kept even if it cannot be shown.
        _log.Write("A write refused reached the last resort (the program stayed open)", said, problem);
        try
        {
            string? messageFile;
            if ((messageFile = MessageFile(_args)) != null)
            {
                // Appending, unlike Close's single write, lets several refusals collect in the
                // same file.
                File.AppendAllText(messageFile, said + Environment.NewLine);
            }
            else if (_args.Length == 0 || !HeadlessTools.Contains(_args[0], StringComparer.Ordinal))
            {
                MessageBox.Show(said, WindowTitles.For(title), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.Write("A write refused", "The message about it could not be shown.", error);
        }
    }

    /// <summary>
    /// Returns the argument after --message-file, or null when the switch is absent or is the last
    /// argument.
    /// </summary>
    private static string? MessageFile(string[] args)
    {
        if (Array.IndexOf(args, "--message-file") is var index)
        {
            if (index >= 0 && index + 1 < args.Length)
            {
                return args[index + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Null when the selection rejects the arguments, so callers can go on without a folder.
    /// </summary>
    private static string? DataFolder(string[] args)
    {
        try
        {
            return DataSwitch.Selection(args).DataFolder;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
