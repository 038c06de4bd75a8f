using System.Collections.Concurrent;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Email;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Security;
using JalmeTia.Core.Tax;
using JalmeTia.Devices;
using JalmeTia.Devices.Fakes;
using JalmeTia.Data;
using JalmeTia.Data.Email;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Issues;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels;

/// <summary>
/// Sample mode: the register built over a throwaway folder instead of the real one. SAMPLE
/// opens a set of made-up sales to look at; the training start uses the same folder layout
/// and keeps the shop's people and settings. Nothing here touches the register's own
/// settings, history or log: the folder holds whatever the session wrote, then goes.
///
/// The session's history, issue desk, devices and mailbox all live inside the folder.
/// </summary>
public static class SampleSession
{
    /// <summary>The folder prefix both make-up sessions use.</summary>
    public const string FolderPrefix = "JalmeTia-sample-";

    /// <summary>The session's own mail folder - where its simulated transport drops.</summary>
    public const string MailFolder = "email";

    /// <summary>The made-up account's address.</summary>
    public const string SampleMailAddress = "shop@example.com";

    /// <summary>A fresh session folder under <paramref name="parent"/> (the temp folder by
    /// default) - one per session, so they can never see one another's files.</summary>
    public static string NewFolder(string? parent = null)
    {
        // The name is the prefix plus the first 12 hex digits of a new GUID; for example,
        // "JalmeTia-sample-" becomes "JalmeTia-sample-3f9a0c1b2d4e". Those 48 bits keep sessions
        // apart in practice but do not guarantee it.
        var folder = Path.Combine(parent ?? Path.GetTempPath(),
            $"{FolderPrefix}{Guid.NewGuid():N}"[..(FolderPrefix.Length + 12)]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The register's services over <paramref name="folder"/>: a simulated register
    /// whose devices, issue desk, mailbox and activity history all live in the folder.</summary>
    /// <param name="training">The training start's source: the shop's people and settings
    /// instead of sample data. The sample session itself passes null.</param>
    public static RegisterServices Compose(
        IDialogService dialogs, string folder, IClock? clock = null,
        IDisplayPreferencesStore? display = null, ISoundPlayer? sounds = null,
        IDocumentRenderer? renderer = null, IFolderOpener? folders = null,
        ActivityLog? log = null, TrainingStart? training = null)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        clock ??= new SystemClock();
        // The lambdas below capture this local, so they read the clock Compose resolved after the
        // default was filled in.
        var now = clock;
        // Unless a log is passed in, a new activity log is made with 500 as its second argument.
        log ??= new ActivityLog(() => now.Now, 500);
        var issues = new IssueDesk(new IssueQueue(Path.Combine(folder, "issues")),
            new SimulatedIssueChannel(Path.Combine(folder, "issue-site"), () => now.Now), clock,
            log: log);

        var history = Path.Combine(folder, "history");
        Directory.CreateDirectory(history);
        var securityLog = FileSecurityLog.In(history);
        var s = RegisterServices.Simulated(
            dialogs, clock, 1, display, sounds,
            true, new SimulatedDeviceContext(Path.Combine(folder, "devices"), renderer, () => now.Now),
            folders, true, null, 600000,
            issues, log, null, null, securityLog, null,
            true, false, false,
            // The training start's people: the shop's own roster.
            training?.Users, true, null);
        // The settings are taken before the with-expression, so the mail sender works from the
        // settings Simulated built.
        var station = s.Settings;
        s = s with
        {
            SampleMode = true,
            TrainingMode = training is not null,
            ActivitySources = new[]
            {
                new EntryActivity(SampleHistory(folder, history, s, securityLog, () => now.Now).Database),
            },
            Devices = new DemoDeviceHub(s.Devices),
            // The folder's own mailbox: the shop's account sends through the simulated
            // transport, which drops the mail inside the session folder.
            Mail = new EmailSender(new InMemoryEmailOutbox(), station, s.Secrets!, s.JobClaims,
                () => true,
                () => now.Now,
                () => (station.Station.RegisterNumber, station.Station.StationName),
                new SimulatedMailTransport(Path.Combine(folder, "devices", MailFolder)), log),
        };
        // Training keeps the shop's own store settings apart from the mailbox; the sample
        // session's returns flag is not applied here.
        if (training is not null)
        {
            // The training start's settings: the shop's own, with the session's mailbox.
            s.Settings.Store = training.Store with { Email = SampleMail(s) };
            log.Write("Sale", "training mode: the shop's people and settings, made-up vendors and sales, nothing kept - no site, no network, no restore, no backup");
            return s;
        }

        // The sample session has returns switched on.
        s.Settings.Store = s.Settings.Store with { AllowReturns = true, Email = SampleMail(s) };
        log.Write("Sale", "sample mode: made-up data, nothing kept - no site, no network, no restore, no backup");
        return s;
    }

    /// <summary>The session folder's one shared history store, opened in the history folder and
    /// seeded on first use: the made-up sales, a completed return on the second-to-last ticket,
    /// a vendor correction on the last one, a second cashier and a few security events. While
    /// seeding, the store's clock runs on the sample's own time; afterwards it follows
    /// <paramref name="now"/>.</summary>
    public static SqliteStores SampleHistory(
        string folder, string history, RegisterServices services, FileSecurityLog securityLog,
        Func<DateTimeOffset> now)
        => HistoryStores.GetOrAdd(folder, _ =>
        {
            var started = now();
            var today = BusinessDate.Of(started);
            // The seed clock starts at 09:00 four business days back, in the offset of the
            // session's start time.
            var tick = new DateTimeOffset(today.AddDays(-4).ToDateTime(new TimeOnly(9, 0)), started.Offset);
            // Stays false through seeding; the finally below sets it true even if seeding throws,
            // so a half-seeded store never keeps running on the fake clock.
            var live = false;
            var station = services.Settings.Station.StationName;
            var opened = SqliteStores.Open(Path.Combine(history, "activity.db"),
                services.Settings.Station.RegisterNumber, 10422, SampleData.Store,
                services.Settings.Devices, () => live ? now() : tick = tick.AddSeconds(1));
            try
            {
                // A store that already holds data is handed back as is, so a reopened folder is
                // never seeded twice and the security events below are skipped too.
                if (!opened.SeedSampleDataIfEmpty(today, withDealerSales: true, withSalesHistory: false))
                    return opened;
                var owner = Operator.Cashier("u-ada", "Ada");
                var tax = TaxSetup.Resolve(SampleData.Store.Tax);
                var made = SampleData.RecentSales(today, services.Settings.Station.RegisterNumber, tax, demo: true)
                    .OrderBy(s => s.CompletedAt)
                    .ToList();
                foreach (var sale in made)
                {
                    // Moving tick to each sale's completion time makes anything the store stamps
                    // during the import carry that sale's own time.
                    tick = sale.CompletedAt;
                    opened.Sales.Import(new[] { sale });
                }

                // A return on the second-to-last ticket, paid back in cash, and the last
                // ticket's first line recoded to another vendor.
                if (made.Count >= 2)
                {
                    var target = made[^2];
                    var plan = SaleHistory.Of(target, opened.Sales.Completed, Array.Empty<SaleCorrection>())
                        .Plan(new Dictionary<Guid, int> { [target.Lines[0].Id] = 1 });
                    // The return is stamped three hours after the sale, and the correction forty
                    // minutes after the last ticket, so each follows what it changes.
                    tick = target.CompletedAt.AddHours(3);
                    opened.Sales.CompleteReturn(plan,
                        new[] { new Tender(TenderKind.Cash, plan.Totals.Total) }, tick,
                        station, owner);

                    var recent = made[^1];
                    var line = recent.Lines[0];
                    // First throws if every made-up dealer shares the line's code; a recoding
                    // needs a different vendor.
                    var targetVendor = SampleData.Dealers.First(d => d.Code != line.DealerCode).Code;
                    tick = recent.CompletedAt.AddMinutes(40);
                    opened.Corrections.Record(
                        new SaleCorrection(Guid.NewGuid(), CorrectionKind.ReassignDealer, recent.Number,
                            line.Id, line.DealerCode, targetVendor,
                            BusinessDate.Of(recent.CompletedAt), tick, station,
                            owner,
                            "rung up under the wrong vendor"));
                }

                // The second cashier is saved at 10:05 the day before today.
                tick = new DateTimeOffset(today.AddDays(-1).ToDateTime(new TimeOnly(10, 5)), started.Offset);
                // A second cashier, saved through the roster's own write path.
                opened.Users.Save(new RegisterUser("u-grace", "Grace",
                    UserRole.Cashier, PinHasher.Hash("7391".AsSpan(), 1000).Format(),
                    Active: true));
            }
            finally
            {
                live = true;
            }
            // Security events for the security log: a burst of wrong-PIN tries, then the
            // sign-in, plus a drawer opened by a device test.
            securityLog.Record(new SecurityEvent(started.AddDays(-1).AddHours(-2), station, "3 wrong admin PINs - each further admin try now waits"));
            securityLog.Record(new SecurityEvent(started.AddDays(-1).AddHours(-2).AddMinutes(1), station, "unlocked with the admin PIN (Ada)"));
            securityLog.Record(new SecurityEvent(started.AddMinutes(-20), station, "cash drawer opened by a device test (by Ada, admin PIN)"));
            return opened;
        });

    /// <summary>The sample mailbox: the shop's own account (<see cref="SampleMailAddress"/>),
    /// its password sealed with the session's protector.</summary>
    private static EmailSettings SampleMail(RegisterServices s) => new()
    {
        Accounts = new[]
        {
            new MailAccount(Guid.CreateVersion7(), MailServerKind.Smtp,
                SampleMailAddress, s.Settings.Store.StoreName)
            {
                Host = "mail.example.com",
                SealedPassword = s.Secrets!.Protect("made-up-sample-mail-password"),
            },
        },
    };

    /// <summary>The make-up history stores opened in this process, one per session folder;
    /// each is closed through <see cref="CloseHistory(string)"/>.</summary>
    private static readonly ConcurrentDictionary<string, SqliteStores> HistoryStores =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Closes the make-up history store its folder opened (or none if it did not),
    /// forgetting the binding.</summary>
    public static void CloseHistory(string folder)
    {
        // TryRemove lets only one caller get the store, so it is disposed at most once even if two
        // callers close together.
        if (HistoryStores.TryRemove(folder, out var own))
            own.Dispose();
    }

    /// <summary>Closes every make-up history store under <paramref name="root"/>, comparing
    /// paths case-insensitively.</summary>
    public static void CloseHistoryUnder(string root)
    {
        // The keys are copied into a list first, so removing entries while looping is allowed.
        // This is a plain prefix match, so a root without a trailing separator also matches
        // sibling folders that start with the same text.
        foreach (var folder in HistoryStores.Keys.Where(f => f.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList())
            CloseHistory(folder);
    }

    /// <summary>The folder goes - best-effort (a file still held elsewhere just stays); the
    /// folder's history store is released first.</summary>
    public static void Discard(string folder)
    {
        // The store's database file is released first, so the recursive delete is not blocked by
        // its own open file.
        CloseHistory(folder);
        try
        {
            // Only IO and access errors are swallowed; a file still held elsewhere leaves the
            // folder behind, and other exceptions still propagate.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
