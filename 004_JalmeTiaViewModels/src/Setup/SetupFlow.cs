using System.Runtime.ExceptionServices;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// The first-run setup: starting a new shop, joining the shop's other register, restoring from a
/// backup, or trying the program on sample data.
/// </summary>
public static class SetupFlow
{
    public const string ProblemTitle = "Set up this register - it did not work";

    public const string NothingSaved =
        "Nothing was saved, so the setup can be tried again. If it happens again, ask GALBERIX for help.";

    /// <summary>
    /// Said when a try at starting a new shop fell over after the key screen: the recovery key that
    /// try showed was never kept, so the next try shows a new one.
    /// </summary>
    public const string RecoveryKeyVoid =
        "The recovery key shown for this try locks nothing: throw away the sheet if you printed or "
        + "wrote it down. The next try shows a new one to keep.";

    public const string OwnerSignInPageLine = "No owner here? Esc to type the printed recovery key instead.";

    public const string RecoveryKeyPageLine = "56 characters; the dashes and spaces do not matter.";

    public const string SampleQuestion =
        "Everything in it is made up - the vendors, booths, items and sales - and nothing you do is saved. "
        + "Printing and card payments are turned off: no receipt or report comes out. This computer is not set "
        + "up by it: when you quit, the next start asks again - start a new shop, join the shop or restore a backup.";

    public const string LockAtActivationTitle = "Restore by sign-in";

    public const string LockAtActivationPrompt =
        "If this computer ever dies, the one that replaces it can open GALBERIX's backups with the owner's password "
        + "for jalnovio.com - no recovery key needed. The owner types the password they sign in to "
        + "jalnovio.com with - twice - and the code from their authenticator app. The site keeps a locked "
        + "copy it cannot open. Esc to do it later in Settings > Backup (Alt-L); the printed recovery key works "
        + "either way.";

    public const string LockAtActivationFailed =
        "The shop is set up and saved on this computer, and the printed recovery key opens its backups. "
        + "Restore by sign-in was not set up - set it up later in Settings > Backup (Alt-L).";

    public const string JoinNameTitle = "This register's name";

    public const string JoinNameLabel = "A name for this register, as the staff will see it (like Back counter)";

    public const string JoinNameDefault = "Back counter";

    public const string BackedOutTitle = "This computer's place on GALBERIX's site";

    public const string OwnerSignInPrompt =
        "Type the owner's password for jalnovio.com and the code from their authenticator app to open "
        + "this backup. The password stays on this computer. No owner here? Esc to type the printed recovery "
        + "key instead.";

    public static async Task<SetupResult?> RunAsync(SetupContext c)
    {
        c = c ?? throw new ArgumentNullException(nameof(c));
        var made = await ChooseAndRunAsync(c);
        // Whatever path ended the setup, a place still marked claimed was never turned into a
        // shop; a handed-over update makes the release quiet and bounded by BackedOutWait.
        var claimed = c.Claimed;
        if (claimed != null)
        {
            // The setup took a place on the site and did not finish with it: give it back.
            var (activation, key) = claimed.Value;
            // Cleared before the release so a failure inside BackedOutAsync cannot lead to it
            // being given back twice.
            c.Claimed = null;
            await BackedOutAsync(c, activation, key, c.Updates?.HandedOver == true);
        }

        return made;
    }

    /// <summary>The choices and their fallbacks, offering a pending update first on every round.</summary>
    private static async Task<SetupResult?> ChooseAndRunAsync(SetupContext c)
    {
        var start = c.StartWith;
        while (true)
        {
            // The update offer runs before every round, including after a failed or abandoned try;
            // once an update has taken over, the setup ends with nothing made.
            var updates = c.Updates;
            if (updates != null)
            {
                // The predicate always says idle, because no setup work is in flight between
                // rounds.
                await updates.OfferIfIdleAsync(() => true);
                if (updates.HandedOver)
                {
                    return null;
                }
            }

            SetupChoice chosen;
            // A preselected choice is used only on the first round; afterwards the choices screen
            // is always shown.
            if (start != null)
            {
                chosen = start.Value;
                start = null;
            }
            else
            {
                var choice = new SetupChoiceViewModel { Update = c.Updates };
                if (!await c.Dialogs.ShowAsync(choice) || choice.Chosen == null)
                {
                    return null;
                }

                chosen = choice.Chosen.Value;
            }

            SetupResult? result;
            try
            {
                result = chosen switch
                {
                    SetupChoice.NewShop => await NewShopAsync(c),
                    SetupChoice.Join => await JoinAsync(c),
                    SetupChoice.Restore => await RestoreAsync(c),
                    _ => await SampleAsync(c),
                };
            }
            catch (Exception problem)
            {
                // A thrown setup is reported and the loop goes round again; the claimed place, if
                // any, stays in SetupContext.Claimed so the next New shop try can reuse it.
                await ReportAsync(c, problem);
                continue; // the setup is started again
            }

            if (result == null)
            {
                continue; // a screen was gone back out of: back to the choices
            }

            // Sample data sets nothing up, so only real setups reach security.log.
            if (result.Chosen != SetupChoice.SampleData)
            {
                RecordMade(c, result);
            }

            return result;
        }
    }

    /// <summary>What the staff sees for a setup that went wrong, with the technical detail and the
    /// error log's reference.</summary>
    private static async Task ReportAsync(SetupContext c, Exception problem)
    {
        var plain = Problems.Plain(problem);
        var reference = c.Errors?.Write("First run", plain, problem);
        // The void-key sentence is added only once per failed try: the flag is reset right after,
        // so a later unrelated failure does not repeat it.
        var void_ = c.RecoveryKeyVoid
            ? " The recovery key shown for this try locks nothing: throw away the sheet if you printed or "
              + "wrote it down. The next try shows a new one to keep."
            : string.Empty;
        c.RecoveryKeyVoid = false;
        await c.Dialogs.ShowAsync(new ProblemViewModel(
            ProblemTitle,
            plain + " " + NothingSaved + void_,
            Problems.Detail(problem),
            reference));
    }

    /// <summary>Hands what the setup made to the program to write into security.log; a record that
    /// cannot be written goes to the error log instead of failing the setup.</summary>
    private static void RecordMade(SetupContext c, SetupResult result)
    {
        try
        {
            // A failed write must not turn a finished setup into a failure, since the shop is
            // already made by this point.
            c.Record(result.Said);
        }
        catch (Exception problem)
        {
            c.Errors?.Write("First run",
                "What the setup made could not be written to security.log: " + result.Said, problem);
        }
    }

    /// <summary>
    /// Asks GALBERIX's site for this computer's place and returns the activation with this computer's
    /// wrapped key; null when the screen was left without an activation.
    /// </summary>
    private static async Task<(Activation Activation, ActivationKey Key)?> ActivateAsync(
        SetupContext c, ActivationKind kind)
    {
        // A signer whose key lives only in this process.
        var store = new InMemoryRegisterKeyStore(false);
        using var keyring = new RegisterKeyring(c.Wrapper, store, 1, null, c.PlatformKeys);
        // Read once so the keyring makes its identity now, before the activation screen signs with
        // it.
        _ = keyring.Identity;
        var screen = new ActivationViewModel(c.Activation, kind, keyring, () => c.Clock.Now,
            c.Wait, c.Errors, c.Record, c.Desktop, keyring);
        screen.Begin();
        // A screen that failed while beginning is not shown at all; either way its background work
        // is awaited before the outcome is read.
        var accepted = screen.Failure == null && await c.Dialogs.ShowAsync(screen);
        await screen.Running;
        if (screen.Failure is { } giveUp)
        {
            // Rethrown with its original stack so the report shows where the activation failed.
            ExceptionDispatchInfo.Throw(giveUp);
        }
        var activation = screen.Activated;
        // The wrapped key is read back from the in-memory store; without it there is no key to
        // hand on, so the activation counts as not made.
        if (!accepted || activation == null
                      || store.Load() is not { } wrapped)
        {
            return null;
        }

        return (activation, new ActivationKey(wrapped, keyring.Identity.PublicKey));
    }

    public static IReadOnlyList<BrandStep> NewShopSteps(int current)
    {
        var labels = new[]
        {
            "Start a new shop", "Pair with your account", "Your shop's details",
            "The first admin's PIN", "Your recovery key", "Lock your backups",
        };
        var steps = new List<BrandStep>();
        // Steps before the current index are Done, the one at it Current, the rest Later;
        // NewShopSteps(3) marks the first three Done and the PIN page Current.
        steps.AddRange(labels.Select((label, i) => new BrandStep(label,
            i < current ? BrandStepState.Done : i == current ? BrandStepState.Current : BrandStepState.Later)));
        return steps;
    }

    /// <summary>
    /// The question behind going back off the key screen: the key shown is thrown away, and a new one
    /// is made when the setup comes back to this step.
    /// </summary>
    public static string GoBackQuestion(bool detailsKept)
    {
        return "Go back? This recovery key is thrown away and never used; a new key is made when you "
            + "come forward to this step again. "
            + (detailsKept ? "The shop's details you typed are kept, and the first admin's PIN is asked "
                             + "again." : "The shop's details you typed are thrown away too.");
    }

    public static ConfirmViewModel GoBackConfirmation(bool detailsKept)
    {
        return new ConfirmViewModel("Go back?", GoBackQuestion(detailsKept), "Go back", true,
            "Stay on this step", GoBackBranding, "Go back without keeping this key?");
    }

    /// <summary>The key the recovery sheet carries: 32 random bytes, opening every backup of
    /// the shop.</summary>
    public static byte[] NewFirstKey()
    {
        return System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>
    /// The recovery key screen run as the setup's key step. It ends when the key was printed or
    /// written down; leaving it asks whether to go back. Returns null when the step was gone back
    /// out of.
    /// </summary>
    public static async Task<(RecoveryKeyKept, string)?> KeepRecoveryKeyAsync(
        IDialogService dialogs, byte[] firstKey, string storeName, string admin, SetupPrinter? printer, Func<DateTimeOffset> now,
        DialogBranding? branding = null, bool detailsKept = false)
    {
        dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        firstKey = firstKey ?? throw new ArgumentNullException(nameof(firstKey));
        while (true)
        {
            // Formatted fresh each pass, but from the same key bytes, so coming back after "Stay
            // on this step" shows the same key.
            var key = RecoveryKey.Format(firstKey);
            var screen = new RecoveryKeyStepViewModel(key, storeName, admin, printer, now,
                branding ?? (printer == null ? RecoveryKeyStepNoPrinterBranding : RecoveryKeyStepBranding));
            var back = await dialogs.ShowAsync(screen);
            // The dialog's result alone is not enough: the screen must also say how the key was
            // kept.
            if (back && screen.Kept is { } kept)
            {
                var who = string.IsNullOrWhiteSpace(admin) ? "The first admin" : admin.Trim();
                // Only a printed sheet names a printer; the Printed outcome is taken to
                // come with a printer.
                var confirmation = kept == RecoveryKeyKept.Printed
                    ? $"The recovery key sheet was printed during the setup on {printer!.Name}, for {who}."
                    : who + " said the recovery key shown during the setup was written down and put somewhere safe.";
                return (kept, confirmation);
            }

            // Leaving without keeping the key asks first; declining to go back shows the key
            // screen again.
            if (await dialogs.ShowAsync(GoBackConfirmation(detailsKept)))
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The page the lock is put to at the end of the setup (<see cref="LockBackupsBranding"/>).
    /// </summary>
    public static string LockAtActivationPageLine =>
        "Type the password the owner signs in to jalnovio.com with, twice, and the code from "
        + "their authenticator app.";

    public static IReadOnlyList<BrandStep> RestoreSteps(int current)
    {
        var labels = new[] { "Restore from a backup", "Pair with your account", "Where the backup is",
            "Choose the backup", "Catch up with the shop" };
        var steps = new List<BrandStep>();
        steps.AddRange(labels.Select((label, i) => new BrandStep(label,
            i < current ? BrandStepState.Done : i == current ? BrandStepState.Current : BrandStepState.Later)));
        return steps;
    }

    public static IReadOnlyList<BrandStep> JoinSteps(int current)
    {
        var labels = new[] { "Join this shop's other register", "Pair with your account", "An admin's PIN",
            JoinNameTitle, "Let in by the other register", "Copy the shop's records" };
        var steps = new List<BrandStep>();
        steps.AddRange(labels.Select((label, i) => new BrandStep(label,
            i < current ? BrandStepState.Done : i == current ? BrandStepState.Current : BrandStepState.Later)));
        return steps;
    }

    public static DialogBranding RestoreChooseBranding(string source)
    {
        return new DialogBranding(
            Title: "Restore from a backup",
            Label: "Choose the backup",
            Intro: "The newest is first. This computer takes it, then fetches everything newer from the "
                   + "other register before it sells.",
            Hint: "Up and Down pick a backup; 1 restores it. Alt+F looks in another folder. Esc goes back.",
            Steps: RestoreSteps(3));
    }

    /// <summary>The admin PIN page of Start a new shop.</summary>
    public static DialogBranding AdminPinBranding(string admin)
    {
        return new DialogBranding(
            Title: "Start a new shop",
            Label: "The first admin's PIN",
            Intro: admin + " approves things at the register with this PIN: Settings, and whatever else "
                   + "you choose to protect. Choose one only "
                   + admin + " knows. It can be changed later in Settings.",
            Hint: "Type 4 to 8 digits, then Enter. Backspace deletes a digit. Esc goes back.",
            Steps: NewShopSteps(3));
    }

    private static async Task<SetupResult?> NewShopAsync(SetupContext c)
    {
        var claimed = c.Claimed;
        // A place claimed by an earlier try that fell over is reused instead of activating again.
        var activated = claimed ?? await ActivateAsync(c, ActivationKind.NewShop);
        if (activated == null)
        {
            return null;
        }

        // Kept until the shop is made, so a place taken here is given back if the setup stops short.
        c.Claimed = activated;
        var (activation, key) = activated.Value;
        // Details typed in a previous pass are filled back in, then cleared so they come back only
        // when a later step puts them there again.
        var form = NewShopViewModel.Again(c.ShopTyped);
        c.ShopTyped = null;
        var shop = await AskNewShopAsync(c.Dialogs, c.PinIterations, c.HashPin, form);
        if (shop == null)
        {
            return null;
        }

        var admin = shop.AdminName.Trim();
        // A new key on every pass, which is why a key shown by a pass that went back or failed
        // opens nothing.
        var dataKey = NewFirstKey();
        try
        {
            var kept = await KeepRecoveryKeyAsync(c.Dialogs, dataKey, shop.StoreName.Trim(), admin,
                c.Printer, () => c.Clock.Now, null, true);
            if (kept == null)
            {
                // Gone back past the key: the typed details go back with the next pass.
                c.ShopTyped = form;
                return null;
            }

            var offerLock = c.GtBackups != null && !activation.StandIn;
            RegisterRecord founding;
            try
            {
                founding = ShopSetup.StartNewShop(c.DatabasePath, shop, activation, c.Wrapper,
                    c.Devices, () => c.Clock.Now, key, null, dataKey);
            }
            catch
            {
                // Rethrown so ChooseAndRunAsync reports it; the claim stays set so the next try
                // reuses the place.
                c.ShopTyped = form; // a shop that could not be made leaves the typed details in hand
                c.RecoveryKeyVoid = true; // the printed key was never kept
                throw;
            }

            // The shop now holds the place, so it must not be given back when RunAsync finishes.
            c.Claimed = null;
            // The lock runs after the claim is cleared: its failure is told and logged, never
            // thrown, so it cannot undo a made shop.
            var lockResult = offerLock ? await LockAtActivationAsync(c, key, dataKey) : null;
            return new SetupResult(SetupChoice.NewShop, $"A new shop was started on this computer: {shop.StoreName.Trim()}, "
                + $"{founding.Label}, founding the register list; {admin} is its first admin. {kept.Value.Item2} "
                + $"{activation.Describe()}"
                + (lockResult == null ? string.Empty : " " + lockResult));
        }
        finally
        {
            // The data key is wiped on every exit, including going back and failing, once the shop
            // has stored what it needs.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>The shop's details and the first admin's PIN. The PIN is hashed, and the admin's
    /// approval key derived, while it is typed; null when the screens were left with nothing
    /// typed.</summary>
    public static async Task<NewShop?> AskNewShopAsync(IDialogService dialogs, int pinIterations,
        PinHashing? hashPin = null, NewShopViewModel? form = null)
    {
        dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        form ??= new NewShopViewModel();
        if (!await dialogs.ShowAsync(form))
        {
            return null;
        }

        // Tests pass a fast hasher instead of paying the real cost each setup run.
        var hash = hashPin ?? new PinHashing(typed => PinHasher.Hash(typed, pinIterations).Format());
        string? pinHash = null;
        string? approval = null;
        Exception? hashFailed = null;
        var admin = form.AdminName.Trim();
        var pin = new NewPinViewModel($"PIN for {admin}", $"{admin} is the first admin, and approves with this PIN.",
            typed =>
            {
                // A PIN breaking the rules is returned as the screen's message and keeps the
                // screen open.
                var problem = PinRules.Problem(typed);
                if (problem != null)
                {
                    return problem;
                }

                try
                {
                    // A hashing failure is held and rethrown after the screen closes, instead of
                    // leaving the screen with no message.
                    pinHash = hash(typed);
                    // Derived before the screen closes, so nobody types the PIN a second time.
                    approval = AdminApprovalKeys.Derive(typed, pinIterations);
                }
                catch (Exception hashProblem)
                {
                    hashFailed = hashProblem;
                }

                return null;
            }, branding: AdminPinBranding(admin), whose: admin);
        if (!await dialogs.ShowAsync(pin))
        {
            return null;
        }

        // Rethrown only after the dialog closes, keeping the original stack.
        if (hashFailed != null)
        {
            ExceptionDispatchInfo.Throw(hashFailed);
        }

        // A PIN screen closed without a successful hash gives null, the same as going back.
        return pinHash == null ? null
            : new NewShop(form.StoreName, form.Address, form.Tax, form.StationName, admin, pinHash)
            {
                AdminApproval = approval,
            };
    }

    /// <summary>
    /// GALBERIX's backup lock on a brand-new shop, offered at the setup's end. A failure is told to the
    /// owner and the setup still finishes: the lock can be set up later from Settings (Alt+L).
    /// </summary>
    /// <returns>A result line either way; null when the backups offer no lock.</returns>
    private static async Task<string?> LockAtActivationAsync(SetupContext c,
        ActivationKey activationKey, byte[] dataKey)
    {
        try
        {
            using var signer = SignerOf(c, activationKey);
            // Backups without lock support give null, so no result line is added for the lock.
            if (c.GtBackups!(signer) is not ICompanyKeyLocks locks)
            {
                return null;
            }

            return await LockForOwnerAsync(c.Dialogs, locks, dataKey, LockBackupsBranding);
        }
        catch (Exception problem)
        {
            // The shop and its recovery key are in place whatever this says.
            var plain = Problems.Plain(problem);
            // The failure is caught and turned into a result line, because the shop already exists
            // when this runs.
            var reference = c.Errors?.Write("First run", "The shop was set up; restore by sign-in was not: " + plain, problem);
            await c.Dialogs.ShowAsync(new ProblemViewModel(LockAtActivationTitle,
                "The shop is set up and saved on this computer, and the printed recovery key opens its "
                + "backups. Restore by sign-in was not set up - set it up later in Settings > Backup "
                + "(Alt-L). " + plain, Problems.Detail(problem), reference));
            return "Restore by sign-in was not set up (it failed: " + plain + "): Settings > Backup, Alt-L.";
        }
    }

    /// <summary>
    /// Asks for the owner's GALBERIX password and their one-time code, locks the shop's data key with
    /// the password on this computer and keeps the copy on GALBERIX's site. A refusal is told to the
    /// owner and asked again.
    /// </summary>
    /// <returns>A result line said on the shop's screens.</returns>
    public static async Task<string?> LockForOwnerAsync(IDialogService dialogs,
        ICompanyKeyLocks locks, byte[] dataKey, DialogBranding? branding = null)
    {
        dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        locks = locks ?? throw new ArgumentNullException(nameof(locks));
        dataKey = dataKey ?? throw new ArgumentNullException(nameof(dataKey));
        while (true)
        {
            // Without branding the full prompt is used; with branding the page carries the intro,
            // so only the short line is shown.
            var screen = new OwnerPasswordViewModel(LockAtActivationTitle, branding is null
                    ? LockAtActivationPrompt : LockAtActivationPageLine, true,
                "Set it up", "Later", true, branding,
                OwnerPasswordViewModel.PasswordTwiceHeading);
            if (!await dialogs.ShowAsync(screen))
            {
                screen.Forget();
                return "Restore by sign-in was not set up: the owner can set it up later in Settings > Backup (Alt-L).";
            }

            try
            {
                var password = screen.Password;
                // Locking with the password is run off the calling thread.
                var copy = await Task.Run(
                    () => CompanyKeyLock.Lock(dataKey, password));
                // The escrow copy is sent before the password lock is stored.
                await locks.EscrowAsync(copy.KeyId,
                    EscrowSeal.Seal(GtKeys.EscrowPublicKey, dataKey), CancellationToken.None);
                await locks.StoreCompanyKeyLockAsync(copy, screen.OwnerCode, CancellationToken.None);
                return "A copy of the shop's key is kept on GALBERIX's site, locked with the owner's GALBERIX password.";
            }
            catch (CompanyKeyRefusedException problem)
            {
                // A refusal keeps the loop going so the owner can type again; the finally forgets
                // this try's password first.
                await dialogs.ShowAsync(new MessageViewModel(LockAtActivationTitle, problem.Message));
            }
            catch (BackupDestinationException problem)
            {
                // The site could not be reached - the shop is set up: say so and carry on.
                await dialogs.ShowAsync(new MessageViewModel(LockAtActivationTitle,
                    problem.Message
                    + " The shop is set up; set up restore by sign-in later in Settings > Backup (Alt-L)."));
                // The finally still runs before this returns, so the password is forgotten on this
                // path too.
                return "Restore by sign-in was not set up (GALBERIX's site was not reached): Settings > Backup, Alt-L.";
            }
            finally
            {
                screen.Forget(); // the password lives only as long as one try
            }
        }
    }

    /// <summary>
    /// Joining the shop's other register: activation first, like every setup, then the admin PIN
    /// and this register's name.
    /// </summary>
    private static async Task<SetupResult?> JoinAsync(SetupContext c)
    {
        var activated = await ActivateAsync(c, ActivationKind.AddRegister);
        if (activated == null)
        {
            return null;
        }

        var (activation, key) = activated.Value;
        SetupResult? made;
        try
        {
            // Any failure after the place was taken gives it back before the exception goes on to
            // be reported.
            made = await JoinApprovedAsync(c, activation, key);
        }
        catch
        {
            // The setup fell over after the place was taken.
            await BackedOutAsync(c, activation, key, c.Updates?.HandedOver == true);
            throw;
        }

        if (made == null)
        {
            // Going back out of a join also gives the place back, with the owner told if it could
            // not be freed.
            await BackedOutAsync(c, activation, key, false);
        }

        return made;
    }

    private static async Task<SetupResult?> JoinApprovedAsync(SetupContext c, Activation activation, ActivationKey key)
    {
        if (c.JoinPin is { } give)
        {
            // The checker gets the typed span and never makes a string of it.
            var given = false;
            Exception? giveFailed = null;
            var screen = new PinEntryViewModel("Admin PIN",
                "The PIN of the admin who will add this computer on the other register. They type the same "
                + "PIN there; this computer checks the other register with it, so nobody else can pose "
                + "as it.", typed =>
                {
                    string? problem;
                    try
                    {
                        // An empty PIN is refused here without calling the checker.
                        problem = typed.IsEmpty ? "Type the PIN." : give(typed);
                    }
                    catch (Exception saveFailed)
                    {
                        // The checker's failure is held and rethrown once the screen is closed;
                        // the PIN counts as accepted so the screen can close.
                        giveFailed = saveFailed;
                        problem = null;
                    }

                    // Set on each try, so only the last try decides whether the PIN was given.
                    given = problem == null;
                    return problem == null ? new PinCheck(PinCheckOutcome.Correct, string.Empty, null)
                        : new PinCheck(PinCheckOutcome.Wrong, problem, null);
                }, false);
            var accepted = await c.Dialogs.ShowAsync(screen);
            if (giveFailed != null)
            {
                ExceptionDispatchInfo.Throw(giveFailed);
            }

            // Closing the screen is not enough: the PIN must also have been accepted.
            if (!accepted || !given)
            {
                return null;
            }
        }

        var name = new PromptViewModel(JoinNameTitle, JoinNameLabel,
            JoinNameDefault, RegistersSectionViewModel.NameProblem, null, true, JoinNameBranding,
            JoinNameTitle);
        if (!await c.Dialogs.ShowAsync(name))
        {
            return null;
        }

        // The register is made only after both the PIN and the name were given.
        ShopSetup.JoinTheShop(c.DatabasePath, activation, c.Devices, () => c.Clock.Now, key, name.Text);
        return new SetupResult(SetupChoice.Join, "This computer is joining the shop as a new register, named "
            + name.Text.Trim() + ": it waits for the other register to add it. " + activation.Describe());
    }

    /// <summary>Restore from a backup: activation first, like every setup, then the backup's place
    /// and the backup itself, which this computer takes to replace its register.</summary>
    private static async Task<SetupResult?> RestoreAsync(SetupContext c)
    {
        var claimed = await ActivateAsync(c, ActivationKind.ReplaceRegister);
        if (claimed == null)
        {
            return null;
        }

        var (activation, activationKey) = claimed.Value;

        // GALBERIX's backups are read under this register's signing key; a stand-in activation has none.
        using var signer = c.GtBackups == null || activation.StandIn ? null : SignerOf(c, activationKey);
        var destination = signer == null ? null : c.GtBackups!(signer);
        var result = await ShopRestoreFlow.RunAsync<SetupResult>(new RestoreSteps(c.Dialogs,
            c.DatabasePath, c.Sources?.Invoke(destination) ?? BackupSources.All(destination),
                what => RecordMade(c, new SetupResult(SetupChoice.Restore, what)),
                true)
        {
            WhereBranding = RestoreWhereBranding,
            ChooseBranding = RestoreChooseBranding,
        },
            (backup, backups, key) => ReplaceAsync(c, activation, activationKey, backups, backup, key));
        // No result means the restore was gone back out of, so the place taken here is given back.
        if (result == null)
        {
            await BackedOutAsync(c, activation, activationKey, false);
        }

        return result;
    }

    public static string BackedOutNotReached(string name)
    {
        return $"GALBERIX's site could not be reached to free the place this computer took among the registers "
            + $"the shop pays for{Named(name)}. Nothing "
            + $"sells on it. The owner can free it on the Registers page at jalnovio.com: take it out of use there, or approve this "
            + "computer's next code choosing \"It replaces\" it.";
    }

    public static string BackedOutRefused(ActivationKind kind, string? name)
    {
        return "GALBERIX's site kept the place this computer took among the registers the shop pays for"
            + Named(name) + ": "
            + (kind == ActivationKind.ReplaceRegister
                ? "this computer may have had the shop's key in its hands (it opened GALBERIX's backup, or the owner's copy of the key). "
                : "as far as GALBERIX's site can tell, this computer is one of the shop's registers already. ")
            + "Nothing sells on it. The owner can free it on the Registers page at jalnovio.com: take it out "
            + "of use there, which also changes the lock on the shop's data.";
    }

    /// <summary>The screen's sentence while the site is told this computer is not what it was
    /// activated as (<see cref="TellingSiteViewModel"/>).</summary>
    public static string TellingSiteMessage(ActivationKind kind)
    {
        return $"Telling GALBERIX's site that this computer is not "
            + $"{kind switch { ActivationKind.NewShop => "starting the shop", ActivationKind.AddRegister => "joining the shop", _ => "replacing a register" }} "
            + "after all, so the place it took among the registers the shop pays for is free again. "
            + "This takes a few seconds at most.";
    }

    private static string Named(string? name)
    {
        // A blank name adds nothing; otherwise a name of Back counter gives (\"Back counter\"
        // there).
        return string.IsNullOrWhiteSpace(name) ? string.Empty : $" (\"{name!.Trim()}\" there)";
    }

    /// <summary>
    /// Gives back the place a setup took on GALBERIX's site when the setup was backed out of, writes what
    /// the site said to security.log, and tells the owner when the place could not be freed.
    /// Quietly, it waits at most <see cref="BackedOutWait"/> and shows nothing.
    /// </summary>
    private static async Task BackedOutAsync(SetupContext c, Activation activation, ActivationKey key,
        bool quiet = false)
    {
        if (activation.StandIn || c.Activation.IsStandIn)
        {
            return;
        }

        var release = PairingRelease.NoAnswer;
        // Shown in the log as the pairing code when the signer could not be made.
        var pairing = "?";
        Exception? failed = null;
        try
        {
            using var signer = SignerOf(c, key);
            pairing = signer.Identity.PairingCode;
            if (quiet)
            {
                // Quietly, the wait is bounded by BackedOutWait so a handed-over update is not
                // held up.
                using var wait = new CancellationTokenSource(BackedOutWait);
                release = await c.Activation.ReleaseAsync(signer, wait.Token);
            }
            else
            {
                var telling = new TellingSiteViewModel(cancel => c.Activation.ReleaseAsync(signer, cancel),
                    BackedOutWait, TellingSiteMessage(activation.Kind));
                telling.Begin();
                await c.Dialogs.ShowAsync(telling);
                await telling.Running;
                release = telling.Outcome;
                failed = telling.Problem;
            }
        }
        catch (Exception notReached)
        {
            failed = notReached;
            release = PairingRelease.NoAnswer;
        }

        if (failed != null)
        {
            c.Errors?.Write("First run", "GALBERIX's site could not be told that a setup approved there was backed out "
                                         + "of.", failed);
        }

        // The release's outcome is recorded even when it failed; a log that cannot be written goes
        // to the error log.
        try
        {
            var log = c.Record;
            var answer = release switch
            {
                PairingRelease.Released => "the site took its key out of use and freed the place it held.",
                PairingRelease.OutOfUse => "the site had its key out of use already, so it holds no place.",
                PairingRelease.Refused => "the site kept its place (the owner can take it out of use on the Registers page).",
                _ => "the site could not be told (the owner can take it out of use on the Registers page).",
            };
            log("Activation on GALBERIX's site: the setup was backed out of after the owner approved this computer "
                + $"(pairing code {pairing}) - " + answer);
        }
        catch (Exception logFailed)
        {
            c.Errors?.Write("First run", "A setup backed out of could not be written to security.log.", logFailed);
        }

        // Only a kept place or a site not reached needs the owner's attention, and never on a
        // quiet release.
        if (quiet || release == PairingRelease.Released || release == PairingRelease.OutOfUse)
        {
            return;
        }

        string message = release == PairingRelease.Refused
            ? BackedOutRefused(activation.Kind, activation.RegisterName)
            : BackedOutNotReached(activation.RegisterName);
        await c.Dialogs.ShowAsync(new MessageViewModel(BackedOutTitle, message));
    }

    /// <summary>
    /// A signer for the setup's activation key, held only in this process.
    /// </summary>
    private static RegisterKeyring SignerOf(SetupContext c, ActivationKey key)
    {
        var store = new InMemoryRegisterKeyStore(false);
        store.Save(key.Wrapped);
        // Each call gives a new keyring over its own store; the caller disposes it.
        return new RegisterKeyring(c.Wrapper, store, 1, null, c.PlatformKeys);
    }

    public static string OwnerSignInTitle => ShopRestoreFlow.OwnerSignInTitle;

    public static string RecoveryKeyPrompt => ShopRestoreFlow.RecoveryKeyPrompt;

    private static async Task<SetupResult?> ReplaceAsync(SetupContext c, Activation activation,
        ActivationKey activationKey, FirstRunBackups backups, BackupInfo backup, byte[]? key)
    {
        var confirm = new ConfirmViewModel("Replace this computer",
            $"Restore {backup.Name} of Register {backup.Register} onto this computer? "
            + "It becomes a new register replacing Register " + backup.Register + ": that register is taken "
            + "out of use, and this one gets the next number from the other register - or, in a "
            + "shop with no other register, takes it itself after a warning and the admin PIN. It "
            + "fetches everything newer before it sells.",
            "Replace", false, "No", ReplaceBranding, "Restore this backup onto this computer?");
        if (!await c.Dialogs.ShowAsync(confirm))
        {
            return null;
        }

        // Only after the owner confirms is the backup taken over this computer's register.
        ShopSetup.RestoreToReplace(c.DatabasePath, backup, backups.Catalog, activation,
            () => c.Clock.Now, activationKey, key, c.Wrapper);
        // The backup id must be at least 12 characters long.
        return new SetupResult(SetupChoice.Restore, $"This computer was restored from {backup.Name} ({FirstRunBackups.Describe(backup)}, "
            + $"backup {backup.Id.Substring(0, 12)}) to replace "
            + $"Register {backup.Register}: it is a new register, and waits for its number."
            + (key == null ? string.Empty
                : " The backup was encrypted and opened with the recovery key, which this register now keeps.")
            + " " + activation.Describe());
    }

    public static string RollBackOnARunningRegister => ShopRestoreFlow.RollBackOnARunningRegister;

    private static async Task<SetupResult?> SampleAsync(SetupContext c)
    {
        var confirm = new ConfirmViewModel(
            "Try it with sample data (nothing is kept)",
            SampleQuestion,
            "Try it", false, "No", SampleBranding, "Open the program on sample data?");
        // Declining returns null, which takes the flow back to the choices.
        return await c.Dialogs.ShowAsync(confirm)
            ? new SetupResult(SetupChoice.SampleData, "Sample mode: nothing set up, nothing kept.")
            : null;
    }

    public static DialogBranding RecoveryKeyStepBranding { get; } = new(
        Title: "Start a new shop",
        Label: "Your recovery key",
        Intro: "This key opens every backup of the shop. Keep it on paper in the office safe - never in a "
               + "file or a photo. The setup goes on once it is kept.",
        Hint: "Alt+P prints it. Y once it is written down. Esc goes back.",
        Steps: NewShopSteps(4));

    /// <summary>
    /// The same page without the print hint, used when there is no printer.
    /// </summary>
    public static DialogBranding RecoveryKeyStepNoPrinterBranding { get; } = RecoveryKeyStepBranding with
    {
        Hint = "Y once it is written down. Esc goes back.",
    };

    public static DialogBranding GoBackBranding { get; } = new(
        Title: "Start a new shop",
        Label: "Your recovery key",
        Intro: RecoveryKeyStepBranding.Intro,
        Hint: "Y goes back. N or Esc stays on this step.",
        Steps: null);

    public static DialogBranding LockBackupsBranding { get; } = new(
        Title: "Start a new shop",
        Label: "Lock your backups",
        Intro: "If this computer ever dies, the one that replaces it can open GALBERIX's backups with the "
               + "owner's password for jalnovio.com - no recovery key needed. The site keeps a locked "
               + "copy it cannot open; the password itself stays on this computer.",
        Hint: "Enter sets it up. Esc leaves it for later, in Settings > Backup (Alt+L); "
              + "the printed recovery key works either way.",
        Steps: NewShopSteps(5));

    public static DialogBranding OpenBackupBranding { get; } = new(
        Title: "Restore from a backup",
        Label: "Open the backup",
        Intro: "This backup is locked with the shop's data key. The owner's password for jalnovio.com and the code from their "
               + "authenticator app open it; the password stays on this computer.",
        Hint: "Enter opens it. Esc types the printed recovery key instead.",
        Steps: RestoreSteps(4));

    public static DialogBranding RecoveryKeyBranding { get; } = new(
        Title: "Restore from a backup",
        Label: "The recovery key",
        Intro: "This backup is encrypted. The recovery key was printed from Settings > Backup on the "
               + "old register; it opens the backup here and is kept nowhere.",
        Hint: "Enter opens it. Esc goes back to the backups.",
        Steps: RestoreSteps(4));

    /// <summary>The sample-data choice's own page.</summary>
    public static DialogBranding SampleBranding { get; } = new(
        Title: "Try it with sample data",
        Label: "Nothing is kept",
        Intro: "A made-up shop to try the program on or train with: vendors, booths, item types "
               + "and a few days of sales.",
        Hint: "Y opens it. N or Esc goes back to the choices.",
        Steps: null);

    public static DialogBranding ReplaceBranding { get; } = new(
        Title: "Restore from a backup",
        Label: "Replace this computer",
        Intro: "This computer takes the backup and becomes a new register in the old one's place; then it "
               + "fetches everything newer from the other register before it sells.",
        Hint: "Y restores it. N or Esc goes back to the backups.",
        Steps: RestoreSteps(4));

    public static DialogBranding RestoreWhereBranding { get; } = new(
        Title: "Restore from a backup",
        Label: "Where is the backup?",
        Intro: "A computer that replaces a register takes that register's backup, then catches up with the "
               + "shop before it sells.",
        Hint: "Press 1 to 4, or use Up and Down and Enter. Esc goes back.",
        Steps: RestoreSteps(2));

    public static DialogBranding JoinNameBranding { get; } = new(
        Title: "Join this shop's other register",
        Label: "This register's name",
        Intro: "The name the staff see on its screens, reports and receipts. It can be changed later in "
               + "Settings > Register.",
        Hint: "Enter goes on. Esc goes back to the choices.",
        Steps: JoinSteps(3));

    /// <summary>How long the setup waits for GALBERIX's site to be told of a place given back.</summary>
    public static readonly TimeSpan BackedOutWait = TimeSpan.FromSeconds(10);
}
