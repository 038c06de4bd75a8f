/*
 * Builds what the setup screens need and hands it to SetupFlow.RunAsync, returning the flow's
 * result. Theme, focus ring, clock, security log and site client are made first; when
 * UnsignedUpdates.For yields a checker it is started in the background and published in
 * LastResort.Updates so a fatal problem during setup can offer its update. The default printer, if
 * any, becomes the test-print target. Two finally blocks then undo this in reverse: cancel the
 * check, withdraw the published checker, dispose its sweep and the update offer, and close the
 * site client last.
 */
using System.Threading;
using System.Windows;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Backup;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Security;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.App.Infrastructure;
using JalmeTia.Devices;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Setup;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.App;

/// <summary>Runs the first-run setup of a register: its screens, this computer's default printer for
/// a test print, GALBERIX's site for activation and backups, and an update offer when one is at hand.</summary>
internal static class FirstRunSetup
{
    public static async Task<SetupResult> RunAsync(string databasePath, string[] args, SiteOptions site)
    {
        ThemeManager themes = new(Application.Current.Resources, new DisplayViewModel(new FileDisplayPreferencesStore()));
        themes.FollowWindows();
        FocusRing.Enable();
        var clock = new SystemClock();
        // The logs live beside the database; for example "C:\Data\pos.db" gives the folder
        // "C:\Data".
        string folder = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        FileSecurityLog securityLog = FileSecurityLog.In(folder);
        var siteClient = new SiteClient(site, () => clock.Now);
        try
        {
            SiteActivation activation = new(siteClient, TrustedLicenceKeys.ForThisBuild());
            var dialogs = new WindowDialogService();
            (UpdateChecker, IDisposable)? checkerAndSweep = UnsignedUpdates.For(folder);
            using var cancelling = new CancellationTokenSource();
            // An update offer exists only when a checker does; the lambda supplies the reason text
            // the offer shows.
            UpdateAtHand? update = checkerAndSweep.HasValue ? new UpdateAtHand(checkerAndSweep.Value.Item1, dialogs, () => "It may fix a problem setting this computer up.") : null;
            try
            {
                if (checkerAndSweep.HasValue)
                {
                    // Publishing lets LastResort's failure box use this checker rather than
                    // building its own.
                    LastResort.Updates = checkerAndSweep.Value.Item1;
                    // Started with no delay and not awaited here; the cancelling token stops it in
                    // the finally below.
                    checkerAndSweep.Value.Item1.RunAsync(cancelling.Token, null, TimeSpan.Zero);
                }
                var printSystem = new WindowsPrintSystem();
                string? name = printSystem.DefaultPrinter();
                // With no default printer the value stays null and setup has no test-print target;
                // each print builds a new WindowsReportPrinter for the captured name.
                SetupPrinter? printer = name != null ? new SetupPrinter(name, "this computer's default printer", document => new WindowsReportPrinter(new ReportPrinterSettings("windows-printer", PluginOptions.Empty, name), printSystem).PrintAsync(document)) : null;
                // The delegate records each step setup reports in the security log, stamped with
                // the clock's current time.
                SetupContext context = new(databasePath, dialogs, clock, activation, KeyWrappers.ForThisMachine(), FakePlugins.Configuration(), delegate (string what)
				{
					securityLog.Record(new SecurityEvent(clock.Now, "First run", what));
				})
                {
                    JoinPin = RegisterNetwork.KeepSetupPin,
                    Errors = FileErrorLog.ForRegister(folder),
                    Desktop = new WindowsDesktop(),
                    GtBackups = siteClient == null ? null : signer => new GtServerBackupDestination(new SignedSiteHttp(signer, () => clock.Now, site.BaseUrl)),
                    Updates = update,
                    Printer = printer
                };
                // A start-over that joins the shop again opens setup directly on Join. Any other
                // state lets the flow pick its own starting point.
                context = context with { StartWith = ShopSetup.StartOverWayOf(databasePath) == StartOverWay.Join ? SetupChoice.Join : null };
                // Awaiting inside the try means the cleanup below runs only after the flow ends,
                // whether it returns or throws.
                return await SetupFlow.RunAsync(context);
            }
            finally
            {
                // Cancelling first stops the background check before its sweep is disposed.
                cancelling.Cancel();
                if (checkerAndSweep.HasValue)
                {
                    var running = checkerAndSweep.Value;
                    // LastResort.Updates is cleared only if it still holds this checker, so one
                    // published elsewhere meanwhile is left in place.
                    if (LastResort.Updates == running.Item1)
                    {
                        LastResort.Updates = null;
                    }
                    running.Item2.Dispose();
                }
                update?.Dispose();
            }
        }
        finally
        {
            // Closed last, after everything built on it has been cleaned up.
            siteClient?.Dispose();
        }
    }
}
