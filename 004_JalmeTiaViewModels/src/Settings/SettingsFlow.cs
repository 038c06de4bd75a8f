using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Update;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Licensing;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>One Settings-screen open as a request from another screen's action: which section the open lands on.
/// <c>BoothsFor</c> asks the open to go to the booths and show that dealer there; <c>Devices</c> asks it to open on
/// the printers and scanner; <c>Station</c> asks it to open on this register's own settings; <c>Backup</c> asks it
/// to open on the backup preferences.</summary>
/// <param name="BoothsFor">A dealer's number the booths section shows.</param>
/// <param name="Devices">Open on the Devices section.</param>
/// <param name="Station">Open on the Station and this register.</param>
/// <param name="Backup">Open on the Backup preferences.</param>
public sealed record SettingsRequest(string? BoothsFor = null, bool Devices = false, bool Station = false,
    bool Backup = false);

/// <summary>Builds the settings screen: one full-page section per area, grouped and ordered, working against the
/// stores directly.</summary>
public static class SettingsFlow
{
    /// <summary>The settings screen as the Home button opens it.</summary>
    /// <param name="s">The services.</param>
    /// <param name="display">The sale-screen lines.</param>
    /// <param name="auth">Who unlocked the screen.</param>
    /// <param name="locked">True when it must unlock before showing anything.</param>
    /// <param name="readOnly">Non-null opens the screen in look-only mode with this line: no one's rights are lent
    /// to it. When non-null the screen opens read-only rather than locked, whatever <paramref name="locked"/> says.</param>
    /// <param name="counterIdle">Whether the counter is idle, for the About section.</param>
    public static SettingsViewModel Build(RegisterServices s, DisplayViewModel display,
        AuthorizationResult? auth, bool locked = false, string? readOnly = null, Func<bool>? counterIdle = null)
    {
        // Services and display are required; every section reads from them.
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(display);

        // With no unlock this is the word "unknown". With the admin PIN it is the operator's name
        // followed by ", admin PIN". Otherwise it is the operator's name alone. Every section's
        // log lines carry this text.
        string by = auth is null ? "unknown" : auth.AdminPinEntered ? $"{auth.Operator.Name}, admin PIN" : auth.Operator.Name;
        var security = new SecuritySectionViewModel(s.Settings, s.Pins, s.Dialogs, s.LinkWatch) { Log = s.Log, By = by };
        /* Retirements of the other registers on this site: handed to the station section, and their numbers are
         * dropped from the link and coverage lines below. */
        List<SiteRetirement> onSite = s.RetiredOnSite().Where(r => !r.IsThisRegister).ToList();
        // These are the station numbers of other registers' retirements on this site. Link and
        // coverage lines for these numbers are left out.
        var retiredNumbers = onSite.Select(r => r.Station).ToHashSet();
        StationSectionViewModel? stationSection = null;
        /* The developer options choice, shared by the Station section and the About section: one handler, so a
         * change from either place writes the same setting and logs the same line. */
        var developerOptions = new DeveloperOptionsChoice
        {
            Save = on =>
            {
                // The whole Station record is replaced with a copy, so the new value is written
                // back through the setter rather than changed in place.
                s.Settings.Station = s.Settings.Station with { DeveloperOptions = on };
                // The closure reads stationSection when the choice is saved, not when it is built.
                // It runs after the station section exists, so a later change to that section's By
                // shows up in this line. The outer by is used only if the section was never made.
                s.Log.Write("Settings",
                    $"Developer options turned {(on ? "on" : "off")} on this register - by " +
                    $"{stationSection?.By ?? by}.");
            }
        };
        /* Settings just opened: bring the list of numbers handed off to other copies up to date. */
        s.TakenKeys.CheckNow();
        // stationSection is assigned in the same statement so the developer options handler above
        // can read it once it is built.
        var station = stationSection =
            new StationSectionViewModel(s.Settings, s.Health, [
                    ..s.TakenKeys.Lines(),
                    /* A copy on this computer that cannot open its private data says so right after the handed-off
                     * numbers, because it is the line a shopkeeper acts on. */
                    ..(s.Secrets.State is CompanyKeyState.Unreadable
                        ? [new StatusLine("The key to the shop's private data could not be opened on this " +
                               "computer. This register can sell. Until the key opens it cannot read or save " +
                               "tax IDs and saved passwords, send email, or take a backup, and a card terminal " +
                               "that needs a saved code is not connected (once the key opens, start the program " +
                               "again to connect it). Nothing was changed, and no new key was made. Restart the " +
                               "computer once; if it still says this, the key will not open on this computer " +
                               "however often it is restarted - the data may have come from another computer - " +
                               "and the shop's key has to be brought back from a backup or from the other " +
                               "register: ask Jordan Blake.", Warning: true)]
                        : Array.Empty<StatusLine>()),
                    ..LinkStatusLines.Lines(s.LinkStatus is null
                            ? null
                            : LinkStatusLines.Without(s.LinkStatus(), retiredNumbers),
                        s.OnlyRegister),
                    /* Each work place on this site missing a number on this copy, read once per section build with
                     * the retired numbers dropped. */
                    ..SyncStatus.Lines(
                        SyncStatus.Without(s.Coverage(), retiredNumbers),
                        s.Restore?.State),
                    /* This device's own licence standing. */
                    LicenceWords.SettingsLine(s.Standing),
                    /* The program's own version, last. */
                    ProgramVersionLine
                ],
                s.Restore is null ? null : () => RestoreFlow.RunAsync(s),
                s.Registers,
                (name, admin) => s.RegisterDesk.Rename(s.Settings.Station.RegisterNumber, name, admin),
                auth?.Operator,
                onSite,
                developerOptions)
        {
            // By is set after construction, so the constructor does not see it; only later actions
            // do.
            Log = s.Log, By = by
        };
        // The Registers section is kept in its own variable so its rename event can reach the
        // station section built above.
        var registerSection = new RegistersSectionViewModel(s) { Log = s.Log, By = by };
        /* Naming this copy under Registers repeats the name under Station without reopening the screen. */
        registerSection.ThisRegisterRenamed += (_, name) => station.StationName = name;
        var all = new SettingsSectionViewModel[]
        {
            /* The Store section reads how many characters the receipt printer fits for a text size and whether it
             * prints a logo; the reading only asks, never changes. */
            new StoreSectionViewModel(s.Settings, s.ReceiptLook,
                size => s.Devices.ReceiptPrinter.CharactersFor(size),
                () => s.Devices.ReceiptPrinter.PrintsLogo)
            {
                // The Store section logs under the same person as the rest of the screen.
                Log = s.Log, By = by
            },
            new DevicesSectionViewModel(s.Settings, s.Devices, s.Catalog, s.Printers, s.Folders, s.Secrets,
                s.DeveloperOptionsOn)
            {
                /* Every saved change to a password, a paired pad or a test-mode switch here writes a Security
                 * log line carrying who unlocked this register. */
                RecordSecurity = s.RecordSecurity,
                By = by,
                /* Where this section asks for rights again, it uses the screen's own unlock. */
                Authorize = (permission, about) => s.Authorization.RequireAsync(permission, about),
                Check = s.Authorization.Check },
            station,
            registerSection,
            new ItemTypesAndTaxSectionViewModel(s.Settings, s.ItemTypes, s.Log, auth) { By = by },
            new DisplaySectionViewModel(display),
            new DealerSalesSectionViewModel(s.DealerSales, s.Dealers, s.Clock, s.Log, auth),
            new BoothsSectionViewModel(s.Booths, s.Dealers, s.Clock, s.Log, auth, s.Dialogs),
            new DealerAccountsSectionViewModel(s.Settings, s.Clock, s.Log, auth)
            {
                Log = s.Log, By = by,
                VendorPortalStatus = s.VendorPortal?.Status(s.Settings.Store.VendorPortal.Enabled) ?? string.Empty,
                PortalChanged = s.VendorPortal is { } pu ? pu.Kick : null,
                CommissionHistory = s.CommissionHistory
            },
            new FeaturesSectionViewModel(s.Settings, security.RefundChoice) { Log = s.Log, By = by },
            new BackupSectionViewModel(s.Settings, s.Backup, s.Authorization, s.Dialogs, s.Clock,
                s.RecordSecurity,
                () => s.Registers.Current().InUse
                    .Where(r => r.Station != s.Settings.Station.RegisterNumber)
                    .OrderBy(r => r.Station)
                    .Select(r => r.Label)
                    .FirstOrDefault() ?? "the other register",
                s.Restore is null ? null : () => RestoreFlow.RunAsync(s))
            {
                Log = s.Log,
                By = by,
                Removed = () => s.Standing.IsReadOnly,
                Clouds = s.Clouds,
                Print = document => s.Devices.ReportPrinter.PrintAsync(document),
                SignInWait = s.CloudSignInWait,
                Records = () => ShopRecords.Build(s),
                ExportsFolder = s.Exports.Folder,
                Background = s.Background
            },
            security,
            new JalmeTia.ViewModels.TimeClock.TimeClockSectionViewModel(s, s.Settings.Store, s.Settings.StoreVersions()) { Log = s.Log, By = by },
            new ActivitySectionViewModel(s) { Log = s.Log, By = by },
            new EmailSectionViewModel(s.Settings, s.Pins.UserStore.All(), s.Secrets, s.Mail, s.Dialogs, s.Clock)
            {
                Log = s.Log, By = by,
                Automatic = s.AutomaticMail,
                Sample = s.SampleMode
            },
            new AboutSectionViewModel(s, UpdatePolicy.Automatic(BuildFlavour.DeveloperSwitches,
                UpdatePolicy.TestKey(BuildFlavour.DeveloperSwitches, Environment.GetEnvironmentVariable)), null,
                counterIdle)
            {
                // This is the same choice object the Station section got, so both places save
                // through one handler.
                Developer = developerOptions
            }
        };

        /* Grouped and ordered by page: 'This register' (Display, Devices, Station), 'The shop' (Store, Registers,
         * Security, Time clock, Features, Item types and tax, Email, Backup), 'Vendors' (Dealer sales,
         * Sales accounts, Booths), 'Help' (Activity, About). Within a group the order is the table's. */
        var groups = new (string Name, Type[] Kinds)[]
        {
            ("This register", new[] { typeof(DisplaySectionViewModel), typeof(DevicesSectionViewModel), typeof(StationSectionViewModel) }),
            ("The shop", new[]
            {
                typeof(StoreSectionViewModel), typeof(RegistersSectionViewModel), typeof(SecuritySectionViewModel),
                typeof(JalmeTia.ViewModels.TimeClock.TimeClockSectionViewModel), typeof(FeaturesSectionViewModel),
                typeof(ItemTypesAndTaxSectionViewModel), typeof(EmailSectionViewModel), typeof(BackupSectionViewModel)
            }),
            ("Vendors", new[] { typeof(DealerSalesSectionViewModel), typeof(DealerAccountsSectionViewModel), typeof(BoothsSectionViewModel) }),
            ("Help", new[] { typeof(ActivitySectionViewModel), typeof(AboutSectionViewModel) })
        };
        /* Each section learns the name of the group it is shown in, from the one table above. */
        foreach (SettingsSectionViewModel section in all)
        {
            // GroupOf is the local function declared below, and it reads the same table the
            // ordering uses, so the group name and the tile position cannot disagree.
            section.Group = groups[GroupOf(section).Item1].Name;
        }

        /* Unknown sections, if any ever appear, sink to the end of the last group rather than showing up at the top.*/
        var tileOrder = all.OrderBy(x => GroupOf(x).Item1).ThenBy(x => GroupOf(x).Item2)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();

        (int Group, int Position) GroupOf(SettingsSectionViewModel section)
        {
            // Groups are searched in table order and the first match wins, so a type listed in two
            // groups takes the earlier one.
            for (int group = 0; group < groups.Length; group++)
            {
                // This matches the exact runtime type, so a subclass of a listed section is not
                // found here and falls through to the unknown case.
                int position = Array.IndexOf(groups[group].Kinds, section.GetType());
                if (position >= 0) return (group, position);
            }
            // A section whose type is in no group lands in the last group at position
            // int.MaxValue. It sorts after every listed kind there, and its group name becomes
            // that last group's name.
            return (groups.Length - 1, int.MaxValue);
        }

        /* Who may use which of the lease devices this register trusts, for this operator, held for the length of
         * this screen. */
        var leases = s.LeaseDesk(auth?.Operator.Name ?? s.Settings.Station.StationName);

        // An explicit unlock always wins. Without one, a locked or read-only open gets no author
        // until it unlocks. Any other open is credited to the current operator as already allowed.
        AuthorizationResult? author = auth ?? (locked || readOnly is not null
            ? null
            : AuthorizationResult.Allowed(s.Authorization.CurrentOperator));
        // Every section gets the same leases object and the same author. They share one lease
        // holder for the life of this screen.
        foreach (SettingsSectionViewModel section in tileOrder)
        {
            section.Leases = leases;
            section.Author = author;
        }

        /* A locked or read-only open gets the unlock prompt through the screen's own command; an open that is
         * already allowed gets none. */
        return readOnly is not null
            ? new SettingsViewModel(tileOrder, () => s.Authorization.RequireAsync(Permission.Settings, "Unlocking Settings"), s.Clock,
                readOnly)
            : locked
                ? new SettingsViewModel(tileOrder, () => s.Authorization.RequireAsync(Permission.Settings, "Unlocking Settings"), s.Clock)
                : new SettingsViewModel(tileOrder);
    }

    /// <summary>The program's own version as a status line.</summary>
    public static StatusLine ProgramVersionLine =>
        new("Program version " + ProgramVersion.Current.Text, false, StatusKind.Program,
            ProgramVersion.Current.Text);

    /// <summary>Moves the screen onto the section a request asks for; absent what it names, the screen stays where
    /// it is.</summary>
    public static void Apply(SettingsViewModel settings, SettingsRequest? request)
    {
        // Only the screen is required; a missing request is allowed and changes nothing.
        ArgumentNullException.ThrowIfNull(settings);

        // The checks run in a fixed order and each one overwrites the selection. If a request sets
        // several, Booths wins, then Backup, then Station, then Devices. A null request selects
        // nothing.
        if (request?.Devices == true)
        {
            DevicesSectionViewModel? devices = settings.Sections.OfType<DevicesSectionViewModel>().FirstOrDefault();
            if (devices is not null) settings.SelectedSection = devices;
        }
        if (request?.Station == true)
        {
            StationSectionViewModel? station = settings.Sections.OfType<StationSectionViewModel>().FirstOrDefault();
            if (station is not null) settings.SelectedSection = station;
        }
        if (request?.Backup == true)
        {
            BackupSectionViewModel? backup = settings.Sections.OfType<BackupSectionViewModel>().FirstOrDefault();
            if (backup is not null) settings.SelectedSection = backup;
        }
        // An empty dealer number still counts as a request here, because only null is skipped.
        if (request?.BoothsFor is { } dealerNumber)
        {
            BoothsSectionViewModel? booths = settings.Sections.OfType<BoothsSectionViewModel>().FirstOrDefault();
            // If the booths section is missing, the dealer number is dropped and the current
            // selection is kept.
            if (booths is not null)
            {
                // The section is selected before the dealer is shown, so the dealer lands in the
                // section now on screen.
                settings.SelectedSection = booths;
                booths.ShowDealer(dealerNumber);
            }
        }
    }
}

/// <summary>A value offered for choosing, with the label it is shown under.</summary>
public sealed record Choice<T>(T Value, string Label);
