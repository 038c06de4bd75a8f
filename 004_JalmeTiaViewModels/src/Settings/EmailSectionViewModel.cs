using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Email;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Settings > Email: which mail account sends, and which reports go out by
/// mail to whom. The shop account comes first, then one for each active staff
/// member, matched to their saved account by user id. Below the accounts sits
/// the outbox: a message that was not sent, or may not have been, can be put
/// back in the outbox as a copy, after a confirmation that warns when it may
/// already have arrived.
/// </summary>
public sealed partial class EmailSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    private readonly ISettingsStore _store;
    private readonly StoreSettings _loaded;
    private readonly IReadOnlyDictionary<string, Guid> _versions;
    private readonly ISecretProtector _secrets;
    private readonly EmailSender? _mail;
    private readonly IDialogService _dialogs;
    private readonly IClock _clock;

    // Saved accounts of users that are not in the list any more are kept
    // untouched and saved again as they were.
    private readonly List<MailAccount> _kept;

    /// <summary>One account per shop voice: the shop's first, then each of
    /// <paramref name="users"/> that is active and not shared, in name order.
    /// A user's saved account is matched to their row by id; an account the
    /// list no longer has is carried over as saved.</summary>
    public EmailSectionViewModel(ISettingsStore store, IEnumerable<RegisterUser> users,
        ISecretProtector secrets, EmailSender? mail, IDialogService dialogs, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(clock);
        _store = store;
        _loaded = store.Store;
        _versions = store.StoreVersions();
        _secrets = secrets;
        _mail = mail;
        _dialogs = dialogs;
        _clock = clock;

        var saved = _loaded.Email;
        var shop = new MailAccountFields(null, "The shop", saved.Shop, secrets);
        var fields = new List<MailAccountFields> { shop };
        foreach (var user in users.Where(u => u.Active && !u.IsShared)
                     .OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase))
            fields.Add(new MailAccountFields(user.Id, user.Name,
                saved.Accounts.FirstOrDefault(a => a.UserId == user.Id), secrets));
        Accounts = [.. fields];
        // Only accounts tied to a user who has no row here are kept; the shop account has no user
        // id, so it is never among them and is always rebuilt from its row.
        _kept = saved.Accounts
            .Where(a => a.UserId != null && Accounts.All(f => f.UserId != a.UserId)).ToList();
        // The shop account is always first, so the list is never empty and index 0 exists.
        SelectedAccount = Accounts[0];

        RefreshOutbox();

        EndOfDayOn = saved.EndOfDay.On;
        EndOfDayTo = ReportRecipients.Join(saved.EndOfDay.To);
        PeriodSummaryOn = saved.PeriodSummary.On;
        PeriodSummaryTo = ReportRecipients.Join(saved.PeriodSummary.To);

        // Both commands need a sender; send-again also needs the page to be editable. Busy is
        // rechecked through OnBusyChanged.
        TestCommand = new AsyncRelayCommand(TestAsync, () => !Busy && _mail is not null);
        SendAgainCommand = new AsyncRelayCommand(SendAgainAsync, () => !Busy && _mail is not null && CanEdit);
        Keys = new[]
        {
            new RailAction("Alt+T", "Send a test email", TestCommand, RailTone.Normal, true, null)
            {
                Help = "Sends a short test email from the account chosen above to its own "
                    + "address, now, as it is typed here - to check the server, the sign-in and "
                    + "the password."
            },
            new RailAction("Alt+A", "Send again", SendAgainCommand, RailTone.Normal, true, null)
            {
                Help = "Puts a copy of the chosen outbox message that was not sent - or may not "
                    + "have been - back in the outbox, after a yes. The main register sends it."
            },
        };
    }

    public override string Title => "Email";

    public override bool OnCards => true;

    public override string SearchTerms => "outbox mail sender statements";

    protected override string LeaseSection => "email";

    public IReadOnlyList<RailAction> Keys { get; }

    public IAsyncRelayCommand TestCommand { get; }

    public IAsyncRelayCommand SendAgainCommand { get; }

    /// <summary>The shop's account, then one per staff member, all filled in
    /// at once: switching the account shown only changes which panel is
    /// shown, so typing is never lost.</summary>
    public IReadOnlyList<MailAccountFields> Accounts { get; }

    [ObservableProperty]
    public partial MailAccountFields SelectedAccount { get; set; }

    /// <summary>Whether the End of Day report is sent by email.</summary>
    [ObservableProperty] public partial bool EndOfDayOn { get; set; }

    [ObservableProperty] public partial string EndOfDayTo { get; set; } = string.Empty;

    [ObservableProperty] public partial bool PeriodSummaryOn { get; set; }

    [ObservableProperty] public partial string PeriodSummaryTo { get; set; } = string.Empty;

    /// <summary>The Reports page's automatic mail, woken after a save so it
    /// picks up the changed rules; may be null.</summary>
    public AutomaticReportMail? Automatic { get; init; }

    [ObservableProperty] public partial OutboxRow? SelectedMessage { get; set; }

    /// <summary>The outcome of the last test or send-again, or why it could
    /// not be done.</summary>
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;

    /// <summary>True while a test send is waiting for the mail service, so the
    /// controls cannot be pressed twice over.</summary>
    [ObservableProperty] public partial bool Busy { get; private set; }

    /// <summary>The newest messages in the outbox, capped at twenty.</summary>
    public ObservableCollection<OutboxRow> Outbox { get; } = new();

    /// <summary>True in sample mode: the mail is written, with DEMO on it,
    /// into the simulated devices' folder and never sent
    /// (<see cref="CannotSendText"/>). <see cref="Apply"/> still saves.</summary>
    public bool Sample { get; init; }

    /// <summary>Why nothing is really sent: either this register has no mail
    /// sender at all, or it is in sample mode. Empty on a register that can
    /// send for real.</summary>
    public string CannotSendText => _mail is null
        ? "This register sends no email: this section is for a register on its database."
        : Sample
            ? "Sample mode: email is written, with DEMO on it, into the simulated devices' "
                + "folder (Settings > Devices opens it) and never sent."
            : string.Empty;

    public override void ShownNow()
    {
        base.ShownNow();
        // The outbox changes while other pages are open, so it is read again each time this page
        // is shown.
        RefreshOutbox(); // sends since the page was last shown are seen here
    }

    public void RefreshOutbox()
    {
        Outbox.Clear();
        // Only the first twenty items are shown; with no sender the list is left empty.
        foreach (var item in _mail?.Items().Take(20) ?? [])
            Outbox.Add(new OutboxRow(item));
    }

    public override IEnumerable<string> TypedText()
    {
        yield return EndOfDayTo;
        yield return PeriodSummaryTo;
        foreach (var account in Accounts)
        {
            yield return account.FromAddress;
            yield return account.FromName;
            yield return account.Host;
            yield return account.UserName;
        }
    }

    public override string? Validate()
    {
        var settings = Build(false, out var problem);
        return settings is null ? problem : settings.Problem();
    }

    public override string? Moved() => MovedByApply();

    public override void Apply()
    {
        // Build runs again here rather than reusing the check, because only an apply seals the
        // passwords.
        var settings = Build(true, out _);
        if (settings is null || settings.Problem() is not null)
            return; // Validate has already named what is wrong; nothing half-checked is saved
        // The versions read when the page was built are passed along with the loaded store, so the
        // save is made against the state this page started from.
        SaveStore(_store, _loaded, _loaded with { Email = settings }, _versions);
        foreach (var account in Accounts)
        {
            // Only a row that still sends from an account and whose server changed is logged, as
            // the saved password is not carried over to a new server.
            if (account.ServerChanged && account.Use)
                Log?.Write("Security",
                    $"email: {account.OwnerLabel}'s mail server changed from {account.SavedServer} to "
                    + $"{account.TypedServer}; the saved password was not carried over, a new one was typed - by {By}");
            // Each row takes the account just saved for its owner, or null when it no longer sends
            // from one, so later checks compare against what is now stored.
            account.Saved(settings.Accounts.FirstOrDefault(a => a.UserId == account.UserId));
        }

        // Both are woken after the save so the sender and the automatic reports pick up the new
        // accounts and rules without waiting.
        _mail?.Wake();
        Automatic?.Wake();
    }

    /// <summary>The email settings as they are typed, with the passwords sealed
    /// only when <paramref name="seal"/> (an apply, not a check); null with a
    /// message in <paramref name="problem"/> when an account or a report's
    /// recipients do not check out.</summary>
    public EmailSettings? Build(bool seal, out string? problem)
    {
        problem = null;
        var accounts = new List<MailAccount>();
        foreach (var fields in Accounts)
        {
            // Passwords are sealed only on an apply; a check passes no protector. A null account
            // with no problem means that row is not sending from an account and is simply left
            // out, while a null with a problem stops the whole build.
            var account = fields.Build(seal ? _secrets : null, out problem);
            if (account is not null)
                accounts.Add(account);
            else if (problem is not null)
                return null;
        }

        var endOfDay = AutomaticAsTyped(_loaded.Email.EndOfDay, EndOfDayOn, EndOfDayTo, "End of Day by email", out problem);
        if (endOfDay is null) return null;
        var summary = AutomaticAsTyped(_loaded.Email.PeriodSummary, PeriodSummaryOn, PeriodSummaryTo,
            "The period summary by email", out problem);
        if (summary is null) return null;

        // The accounts keep the order they were saved in, the kept ones among
        // them; accounts that were not saved before go last.
        var order = _loaded.Email.Accounts.Select(a => a.Id).ToList();
        return _loaded.Email with
        {
            Accounts = accounts.Concat(_kept).OrderBy(
                a => order.IndexOf(a.Id) is var i && i >= 0 ? i : int.MaxValue).ToList(),
            EndOfDay = endOfDay,
            PeriodSummary = summary,
        };
    }

    /// <summary>One of the two reports, as typed. When on, the recipients must
    /// all check out, and the day it was turned on is kept (today if it was
    /// off); when off, there is no day and only the recipients that look right
    /// are kept. The saved report is returned unchanged when nothing
    /// differs.</summary>
    private AutomaticReport? AutomaticAsTyped(AutomaticReport saved, bool on, string typed, string name, out string? problem)
    {
        problem = null;
        var to = ReportRecipients.Parse(typed, out var error);
        if (on && error is not null)
        {
            problem = $"{name}: {error}";
            return null;
        }

        // When off, a bad address does not block the save: only the pieces that look like
        // addresses are kept, so a half-typed list on a report that is turned off is tidied rather
        // than refused.
        if (!on && error is not null)
            to = ReportRecipients.Pieces(typed).Where(EmailAddress.LooksRight).ToList();
        // The day it was turned on survives a save while it stays on; turning it on sets today's
        // business date, and turning it off clears the day, so turning it off and on again starts
        // a new day.
        var since = on ? saved.On ? saved.Since : BusinessDate.Today(_clock) : null;
        // Returning the saved instance when nothing differs keeps an untouched report equal to
        // what was loaded, so no change is seen where none was made.
        return saved.On == on && saved.Since == since && saved.To.SequenceEqual(to, StringComparer.Ordinal)
            ? saved
            : new AutomaticReport { On = on, To = to, Since = since };
    }

    private async Task TestAsync()
    {
        if (_mail is null)
        {
            Message = CannotSendText;
            return;
        }

        var account = SelectedAccount;
        var settings = account.Build(null, out var problem);
        if (settings is null)
        {
            // A null account with no problem means the row does not send from an account, hence
            // the hint to tick it.
            Message = problem ?? account.OwnerLabel + ": tick \"Send from an account\" and fill it in first.";
            return;
        }

        // A test needs the password in plain form: a typed one, or the saved one if this register
        // can open it. Null means neither is available.
        var password = account.PasswordForTest(_secrets);
        if (password is null)
        {
            Message = account.OwnerLabel + ": type the password first - the saved one cannot be opened on this register.";
            return;
        }

        // Busy disables both commands through OnBusyChanged; the finally clears it even when the
        // send throws, so the buttons never stay dead.
        Busy = true;
        Message = "Sending a test email from " + settings.FromAddress + "…";
        try
        {
            var result = await _mail.TestAsync(settings, password);
            Message = result.Outcome == EmailAttemptOutcome.Sent
                ? $"Test email sent from {settings.FromAddress} to itself ({result.Detail}). Check that it arrived."
                : "The test email was not sent: " + result.Detail + ".";
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Puts the chosen message back in the outbox as a copy of what was
    /// sent first time: possibly to an address someone typed wrongly then, which
    /// is why nothing goes without a second yes.</summary>
    private async Task SendAgainAsync()
    {
        if (_mail is null || SelectedMessage is not { } row)
        {
            Message = "Choose a message in the outbox first.";
            return;
        }

        // Only Failed and Unknown can be sent again; Sent, Sending and waiting messages are refused,
        // so a message is not doubled while it may still go out.
        if (row.Item.State is not (OutboxState.Failed or OutboxState.Unknown))
        {
            Message = row.Item.State == OutboxState.Sent
                ? "That message was sent."
                : "That message is still waiting to be sent.";
            return;
        }

        var was = row.Item.Message;
        var doubt = row.Item.State is OutboxState.Unknown
            ? " It may have arrived already: check with them first, or they may get it twice."
            : string.Empty;
        // The confirmation defaults to No, and Unknown messages add a warning that the recipient may
        // already have it.
        if (!await _dialogs.ShowAsync(new ConfirmViewModel(
                "Send again", $"Send \"{was.Subject}\" to {was.To} again?{doubt}", "Send again", false, "No")))
            return;

        // The copy gets a fresh id and queue time, so it is a new outbox entry next to the old
        // one, and When can tell the two apart. Recipients and body are copied unchanged.
        _mail.Queue(was with { Id = Guid.CreateVersion7(), QueuedAt = _clock.Now, QueuedBy = By });
        Message = $"A copy of \"{was.Subject}\" is in the outbox for {was.To}; the main register sends it.";
        RefreshOutbox();
    }

    partial void OnBusyChanged(bool value)
    {
        TestCommand.NotifyCanExecuteChanged();
        SendAgainCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>One line of the outbox list.</summary>
public sealed record OutboxRow(OutboxItem Item)
{
    /// <summary>When it was queued, for the reader ("3 Mar, 10:42"): the day
    /// and the time, so two copies of one message can be told apart.</summary>
    public string When => Item.Message.QueuedAt.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)
        + ", " + RegisterRole.Time(Item.Message.QueuedAt);

    /// <summary>What it is doing, in the reader's words.</summary>
    public string State => Item.State switch
    {
        OutboxState.Sent => "Sent",
        OutboxState.Failed => "Not sent",
        OutboxState.Unknown => "May not have been sent",
        OutboxState.Sending => "Sending",
        _ => Item.Why is { } why ? "Waiting: " + why : "Waiting",
    };

    /// <summary>A message that was not sent, or may not have been, and needs
    /// a decision.</summary>
    public bool Problem => Item.State is OutboxState.Failed or OutboxState.Unknown;

    public string AccessibleName => $"{When}, to {Item.Message.To}, {Item.Message.Subject}: {Item.Said}";
}
