using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Setup;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Settings > Registers: the shop's register list - numbers, names, when each was added, which one is this register and when
/// each was last heard from - with the keys to add a register (pairing code, admin PIN), rename one and take one out of use.
/// It also changes the lock on the shop's private data, takes another register's address typed by hand, opens the list of what
/// crossed between the registers and stops ignoring other accounts.
///
/// What GT's site still waits on from this register is said here as well, with the registers it holds as taken out of use and
/// those it no longer pays for.
/// </summary>
public sealed partial class RegistersSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    /// <summary>
    /// Shown while GT's site is being asked which register numbers are in use.
    /// </summary>
    public const string AskingSite = "Asking GT's site which register numbers are in use...";

    readonly RegisterServices _s;

    public RegistersSectionViewModel(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;
        // Every command's can-execute reads Locked. OnLockedChanged re-raises the checks for these
        // four commands, the ignore command and ConflictsCommand.
        LetInCommand = new AsyncRelayCommand(LetInAsync, () => !Locked);
        // Retire and rename also depend on the highlighted row, so OnSelectedRowChanged re-raises
        // their checks whenever the selection moves.
        RetireCommand = new AsyncRelayCommand(RetireAsync, () => !Locked && SelectedRow is { CanRetire: true });
        RenameCommand = new AsyncRelayCommand(RenameAsync, () => !Locked && SelectedRow is { InUse: true });
        // Without the key-roll desk this command can never run, whatever the lock.
        RollKeyCommand = new AsyncRelayCommand(RollKeyAsync, () => !Locked && _s.KeyRolls is not null);

        var keys = new List<RailAction>
        {
            new("Alt+L", "Add a register", LetInCommand, RailTone.Primary) { Help = "Adds a new register to the shop: type the pairing code its screen shows, then the admin PIN. It gets the next register number." },
            new("Alt+R", "Take out of use (admin PIN)", RetireCommand, RailTone.Danger) { Help = "Takes the highlighted register out of use for good, after a reason and the admin PIN. Its number is never used again, and the lock on the shop's private data is changed by itself so that computer can't read it from then on." },
            new("Alt+N", "Rename (admin PIN)", RenameCommand) { Help = "Gives the highlighted register a new name, the one the staff see; its number stays. Needs the admin PIN." },
            new("Alt+D", "Change the lock on the shop's private data (admin PIN)", RollKeyCommand, RailTone.Caution) { Help = "Locks vendors' tax IDs and the card terminal's code with a new key, so a computer you no longer have can't read them." },
        };
        // The optional keys come after the four fixed ones, so their order on the rail is fixed
        // too: address, then conflicts, then ignored accounts.
        keys.AddRange(AddressKeys());
        keys.AddRange(ConflictKeys());
        keys.AddRange(IgnoredKeys());
        // The extra helpers set their commands while building their keys. They must run here in
        // the constructor, before Keys is read and before Refresh.
        Keys = keys.AsReadOnly();

        // The first Refresh runs before the event handlers are attached, so the rows, texts and
        // selection are filled in before any link or site change can arrive.
        Refresh();
        // Either source may be absent; then nothing is attached here and nothing needs detaching
        // in ReleaseLeases.
        _s.LinkWatch?.Changed += OnLinkChanged;
        _s.SiteEvents?.Changed += OnSiteChanged;
    }

    void OnLinkChanged(object? sender, EventArgs e) => Refresh();
    
    void OnSiteChanged(object? sender, EventArgs e) => SiteChanged();

    /// <summary>
    /// Detaches the same handlers the constructor attached. Without this, the watchers keep this
    /// section alive and keep refreshing it after it is closed.
    /// </summary>
    public override void ReleaseLeases()
    {
        base.ReleaseLeases();
        _s.LinkWatch?.Changed -= OnLinkChanged;
        _s.SiteEvents?.Changed -= OnSiteChanged;
    }

    /// <summary>The key to type another register's address by hand, for a network on which the registers do not find each
    /// other. Absent unless the application gave the addresses.</summary>
    RailAction[] AddressKeys()
    {
        // Both delegates are needed: one reads the typed addresses, the other saves them. With
        // either one missing, AddressCommand stays null and HasAddresses is false.
        if (_s.ManualAddresses is null || _s.SetManualAddresses is null) return [];
        AddressCommand = new AsyncRelayCommand(AddressAsync);
        return [new RailAction("Alt+A", "Other register's address", AddressCommand) { Help = "Only when the registers do not find each other on their own (a network that drops their broadcasts): the other register's address, typed by hand - its computer name or IP address." }];
    }

    /// <summary>The key to stop ignoring the registers of other accounts. Absent unless the application gave the book of
    /// ignored accounts.</summary>
    RailAction[] IgnoredKeys()
    {
        if (_s.OtherShopWarnings is null) return [];
        // The ignored count is read again on each check, because stopping ignoring empties the
        // list and should turn the key off.
        StopIgnoringCommand = new RelayCommand(StopIgnoring, () => !Locked && _s.OtherShopWarnings?.Ignored.Count > 0);
        return [new RailAction("Alt+I", "Stop ignoring other accounts", StopIgnoringCommand) { Help = "Stops ignoring every other account listed as ignored on this register: the warning that another shop's register is on this network shows again the next time one of theirs is seen." }];
    }

    public IRelayCommand? StopIgnoringCommand { get; private set; }

    [ObservableProperty] public partial string IgnoredText { get; private set; } = string.Empty;

    string IgnoredLines()
    {
        IReadOnlyList<string>? ignored = _s.OtherShopWarnings?.Ignored;
        // Each ignored account gets its own line. The closing hint is added once, after the last
        // line, not on every line.
        return ignored is { Count: > 0 }
            ? string.Join("\n", ignored.Select(c => "Ignored on this register: the registers of account number " + c + " - no warning is shown about them.")) + " Alt-I stops ignoring."
            : string.Empty;
    }

    void StopIgnoring()
    {
        if (Locked || _s.OtherShopWarnings is not { Ignored.Count: > 0 } warnings) return;
        // The list is copied before the loop, because StopIgnoring removes entries from the list
        // being read.
        var numbers = warnings.Ignored.ToList();
        foreach (string n in numbers) warnings.StopIgnoring(n);
        string account = string.Join(", ", numbers);
        Message = "No longer ignored on this register: account number " + account + ". The warning shows again when one of their registers is seen.";
        _s.Log.Write("Settings", "Settings > Registers: other accounts no longer ignored on this register: " + account + ".");
        Refresh();
    }

    /// <summary>The key to the list of what crossed between the registers, the same list the sale screen asks about. Absent
    /// unless the application gave the desk.</summary>
    RailAction[] ConflictKeys()
    {
        if (_s.Conflicts is null) return [];
        ConflictsCommand = new AsyncRelayCommand(ConflictsAsync, () => !Locked);
        return [new RailAction("Alt+C", "What crossed between registers (admin PIN)", ConflictsCommand, RailTone.Caution) { Help = "Lists what crossed between the registers - apart, or at the same moment - that needs an admin to decide; the same list the sale screen asks about, after the admin PIN." }];
    }

    public IAsyncRelayCommand? ConflictsCommand { get; private set; }

    public string ConflictsText
    {
        get
        {
            IReadOnlyList<SyncConflict>? open = _s.Conflicts?.Open();
            // Null means there is no conflict desk, so the text is blank rather than "nothing
            // waits". For example, a count of 1 gives "1 thing ... waits", and 3 gives "3 things
            // ... wait".
            return open is null
                ? string.Empty
                : open.Count == 0
                    ? "Nothing that crossed between the registers waits for a decision."
                    : $"{(open.Count == 1 ? "1 thing" : $"{open.Count} things")} that crossed between the registers {(open.Count == 1 ? "waits" : "wait")} for an admin (Alt-C).";
        }
    }

    async Task ConflictsAsync()
    {
        ConflictDesk? desk = _s.Conflicts;
        if (desk is null) return;
        // When nothing is open, the message is set and the dialog is never opened.
        if (desk.Open().Count == 0)
        {
            Message = "Nothing that crossed between the registers waits for a decision.";
            return;
        }
        var decided = await SyncConflictsViewModel.AskAsync(_s);
        // If the dialog was closed with nothing decided, any earlier message is cleared.
        Message = decided.Count == 0
            ? string.Empty
            : $"Decided {decided.Count}: {string.Join("; ", decided.Select(d => d.Conflict + " - " + d.Choice))}.";
        // ConflictsText is computed each time it is read, so it is announced by hand after
        // decisions change the open list.
        OnPropertyChanged(nameof(ConflictsText));
    }

    /// <summary>The key to type the other register's address by hand, when the registers on this network do not find each other
    /// by themselves. Absent unless the application gave the addresses.</summary>
    public IAsyncRelayCommand? AddressCommand { get; private set; }
    public bool HasAddresses => AddressCommand is not null;

    public string AddressesText
    {
        get
        {
            // Null means the address delegates are absent. An empty list means they exist but
            // nothing has been typed.
            IReadOnlyList<string>? typed = _s.ManualAddresses?.Invoke();
            return typed is null
                ? string.Empty
                : typed.Count == 0
                    ? "Other register's address: none typed - the registers find each other on the network (Alt-A to type one)."
                    : "Other register's address: " + string.Join(", ", typed) + " (typed by hand; the network is searched as well).";
        }
    }

    async Task AddressAsync()
    {
        if (_s.ManualAddresses is not { } current || _s.SetManualAddresses is not { } save) return;
        var prompt = new PromptViewModel(
            "Other register's address",
            "Its computer name or IP address, as Windows shows it on that register (192.0.2.10, or back-counter). " +
                "Add :port only if it was started with another port. Several: separate them with commas. Blank: none - the registers find each other on the network.",
            string.Join(", ", current()),
            RegisterAddresses.Problem);
        if (!await _s.Dialogs.ShowAsync(prompt)) return;
        // Blank text splits to an empty list, and saving that clears every typed address.
        IReadOnlyList<string> addresses = RegisterAddresses.Split(prompt.Text);
        save(addresses);
        Message = addresses.Count == 0
            ? "No address typed: the registers find each other on the network."
            : "This register now tries " + string.Join(", ", addresses) + " as well as what it finds on the network.";
        _s.Log.Write("Settings", addresses.Count == 0
            ? "Settings > Registers: the other register's address typed by hand was taken away."
            : "Settings > Registers: the other register's address typed by hand is now " + string.Join(", ", addresses) + ".");
        // AddressesText is computed each time it is read, so it is announced by hand after the
        // save.
        OnPropertyChanged(nameof(AddressesText));
    }

    public override string Title => "Registers";
    public override bool OnCards => true;
    public override string SearchTerms => "add a register rename out of use list";

    public IReadOnlyList<RailAction> Keys { get; }
    public IAsyncRelayCommand LetInCommand { get; }
    public IAsyncRelayCommand RetireCommand { get; }
    public IAsyncRelayCommand RenameCommand { get; }
    public IAsyncRelayCommand? RollKeyCommand { get; }

    /// <summary>The register list; a retired register names the one that replaced it.</summary>
    [ObservableProperty] public partial IReadOnlyList<RegisterRow> Rows { get; private set; } = [];

    [ObservableProperty] public partial RegisterRow? SelectedRow { get; set; }
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;

    partial void OnSelectedRowChanged(RegisterRow? value)
    {
        RetireCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
    }

    /// <summary>What GT's site still waits on from this register, and when the register list was last checked against it.
    /// Empty without the site channel.</summary>
    public string SiteText
    {
        get
        {
            RegisterEventSender? sync = _s.SiteEvents;
            return sync is null ? string.Empty : SiteLines(sync);
        }
    }

    public bool HasSite => _s.SiteEvents is not null;

    /// <summary>The last change GT's site refused at its gate, and what the site last said of the register list.</summary>
    static string SiteLines(RegisterEventSender site)
    {
        var lines = new List<string>();
        // Only refusals that SiteRefusals counts as from the gate are reported. The newest waiting
        // one wins.
        QueuedRegisterEvent? refused = site.Queue.Waiting().LastOrDefault(q => SiteRefusals.FromTheGate(q.Refusal));
        if (refused?.LastProblem is { } wants)
            lines.Add("GT's site has not taken a change yet: " + wants);
        // The date is written with the invariant culture, so the month name is the same on every
        // machine, for example "3 Mar 2025".
        lines.Add(site.State is { } said
            ? $"GT's site: {said.Site.SeatsText}; the register list was last checked against it on {said.ReconciledAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture)} at {ShopCoverage.Time(said.ReconciledAt)}."
            : "GT's site: the register list has not been checked against it yet.");
        return string.Join("\n", lines);
    }

    void SiteChanged()
    {
        // The status of the last change is only added again while there is both an event and a
        // message to add it to. Otherwise the current message is left alone.
        if (_lastEvent is { } since && _s.SiteEvents is { } sync && !string.IsNullOrEmpty(_lastSaid))
            Message = Said(_lastSaid, sync.Status(since));
        Refresh();
        OnPropertyChanged(nameof(SiteText));
    }

    /// <summary>
    /// When the site has nothing to say, the staff message stands alone, with no trailing space.
    /// </summary>
    static string Said(string said, string site) => string.IsNullOrEmpty(site) ? said : said + " " + site;

    /// <summary>What the last change said to the staff, and the register-event it left, if any. Kept so what the site says of
    /// that event is added when it changes.</summary>
    string _lastSaid = string.Empty;
    Guid? _lastEvent;

    void Made(string said, RegisterDesk desk)
    {
        _lastSaid = said;
        // This stays null when the desk left no event. Then SiteChanged no longer appends site
        // status to this message.
        _lastEvent = desk.LastEvent?.Id;
        Message = _lastEvent is { } id && _s.SiteEvents is { } sync ? Said(said, sync.Status(id)) : said;
        OnPropertyChanged(nameof(SiteText));
    }

    /// <summary>Raised when this register's own name is changed here, with the new name.</summary>
    public event EventHandler<string>? ThisRegisterRenamed;

    // No text box to check here: the operations ask the staff in their own dialogs, which apply their rules as they ask.
    public override string? Validate() => null;

    public override void ShownNow()
    {
        base.ShownNow();
        // Asks GT's site again, so what it says here is current. A register without the site channel has nothing to ask.
        _s.SiteEvents?.ReconcileSoon();
    }

    public override void Apply() { }
    public override bool SavesNothing => true;

    protected override void OnLockedChanged()
    {
        StopIgnoringCommand?.NotifyCanExecuteChanged();
        LetInCommand.NotifyCanExecuteChanged();
        RetireCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        RollKeyCommand?.NotifyCanExecuteChanged();
        ConflictsCommand?.NotifyCanExecuteChanged();
    }

    public void Refresh()
    {
        // The highlighted number is kept first, because Refresh replaces the rows and the new row
        // objects would not match the old one.
        int? keep = SelectedRow?.Number;
        var list = _s.Registers.Current();
        int me = _s.Settings.Station.RegisterNumber;

        // When each register was last heard from, the registers added but not joined yet, and the registers GT's site holds as
        // taken out of use.
        var heard = _s.Peers.Latest.ToDictionary(h => h.Register, h => h.HeardAt);
        var waiting = _s.RegisterDesk.Uncollected().ToDictionary(u => u.Number);
        // This register is left out by both its flag and its number. It is never warned about as
        // retired on the site.
        var retiredOnSite = _s.RetiredOnSite().Where(r => !r.IsThisRegister && r.Station != me).ToList();
        var gone = retiredOnSite.Select(r => r.Station).ToHashSet();
        var rows = list.Records.Select(r =>
        {
            int n = r.Station;
            // An unset name shows as "-". RenameAsync relies on this and treats "-" as blank when
            // it fills in the prompt.
            string name = RegisterRecord.IsDefaultName(r.Name) ? "-" : r.Name.Trim();
            bool out_ = r.IsOutOfUse;
            string addedOn = r.Keys.Count > 0 ? r.Keys[0].AdmittedAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "-";
            string replacedBy = r.Retired?.ReplacedBy is { } rep ? list.Label(rep) : string.Empty;
            // The checks are in priority order: this register, then out of use, then retired on
            // the site (left blank, because RetiredOnSiteText explains it), then added but not
            // joined, then last heard, then never heard.
            string lastHeard = n == me ? "This register"
                : r.IsOutOfUse ? "-"
                : gone.Contains(n) ? string.Empty
                : waiting.TryGetValue(n, out UncollectedAdmission? u) ? NotCollected(u)
                : heard.TryGetValue(n, out DateTimeOffset at) ? Heard(at) + (_s.Peers.Simulated ? " (simulated)" : string.Empty)
                : "Not heard from";
            // The last flag marks a register that is still in use here but that GT's site has
            // retired.
            return new RegisterRow(n, name, out_, addedOn, replacedBy, n == me ? "This register" : lastHeard, n == me, !out_ && gone.Contains(n));
        }).ToArray();
        // Rows are only replaced when their contents differ, so a refresh with nothing new raises
        // no change and does not reset the list view. The text properties below follow the same
        // rule.
        if (!rows.SequenceEqual(Rows)) Rows = rows;

        string retired = string.Join("\n", retiredOnSite.Select(GoneOnSiteLine));
        if (!string.Equals(retired, RetiredOnSiteText, StringComparison.Ordinal)) RetiredOnSiteText = retired;

        string seatText = SeatLines(list, me);
        if (!string.Equals(seatText, SeatText, StringComparison.Ordinal)) SeatText = seatText;

        string keyText = KeyLine(list, heard);
        if (!string.Equals(keyText, KeyText, StringComparison.Ordinal)) KeyText = keyText;

        string linkText = string.Join("\n", LinkStatusLines.Problems(_s.LiveLinks()));
        if (!string.Equals(linkText, LinkText, StringComparison.Ordinal)) LinkText = linkText;

        string otherText = OtherShopLines();
        if (!string.Equals(otherText, OtherShopsText, StringComparison.Ordinal)) OtherShopsText = otherText;

        string ignoredText = IgnoredLines();
        if (!string.Equals(ignoredText, IgnoredText, StringComparison.Ordinal)) IgnoredText = ignoredText;
        StopIgnoringCommand?.NotifyCanExecuteChanged();

        // The selection falls back in order: the row that was highlighted, then the first other
        // register in use, then the first row. It is null only when the list is empty.
        SelectedRow = Rows.FirstOrDefault(r => r.Number == keep) ?? Rows.FirstOrDefault(r => !r.IsThis && r.InUse) ?? Rows.FirstOrDefault();
    }

    // The registers GT's site holds as taken out of use that are still on this register's list.
    [ObservableProperty] public partial string RetiredOnSiteText { get; private set; } = string.Empty;

    static string GoneOnSiteLine(SiteRetirement r) => r.Happened() + " It should drop off this list at the next check-in; if it is still here, take it out of use now (Alt-R).";

    [ObservableProperty] public partial string SeatText { get; private set; } = string.Empty;

    /// <summary>The other registers in use here that GT's site no longer pays for.</summary>
    string SeatLines(RegisterList list, int me)
    {
        var lines = new List<string>();
        foreach (RegisterRecord r in list.InUse.Where(r => r.Station != me))
        {
            // A register with no current public key has no fingerprint, so it cannot be checked
            // against the paid seats.
            if (r.Current?.PublicKey is not { } key) continue;
            if (_s.Licence.SeatGone(new RegisterIdentity(1, key).Fingerprint) is not null)
                lines.Add(r.Label + " isn't paid for on GT's site any more, so the registers stopped sharing sales with it. Either the owner adds it back on GT's site, or take it out of use here (Alt-R).");
        }
        return string.Join("\n", lines);
    }

    [ObservableProperty] public partial string LinkText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string OtherShopsText { get; private set; } = string.Empty;

    /// <summary>What this register has heard on its network from the registers of other accounts, and whether each account is
    /// ignored here.</summary>
    string OtherShopLines()
    {
        IReadOnlyList<OtherShopSighting>? heard = _s.OtherShops?.Invoke();
        if (heard is null || heard.Count == 0) return string.Empty;
        return string.Join("\n", heard.Select(s => "Another shop's register is on this network (" + s.Label + ", seen " + Heard(s.At) + "): it belongs to a different account, so nothing is shared either way." + (_s.OtherShopWarnings?.IsIgnored(s.Customer) == true ? " Its account is ignored on this register." : string.Empty)));
    }

    [ObservableProperty] public partial string KeyText { get; private set; } = string.Empty;

    string KeyLine(RegisterList list, IReadOnlyDictionary<int, DateTimeOffset> heard)
    {
        KeyRollDesk? rolls = _s.KeyRolls;
        if (rolls is null) return string.Empty;
        KeyRollStatus status = rolls.Status();
        // Key number 1 counts as never changed. Below 2, only a roll still owed, if any, is
        // reported.
        if (status.KeyId is null || status.KeyNumber < 2)
            return rolls.OwedLine() ?? string.Empty;

        var s = "The lock on the shop's private data has been changed (key number " + status.KeyNumber.ToString(CultureInfo.InvariantCulture) + ").";
        // Behind and Unfinished exclude each other in this text. Being behind is reported first.
        if (status.Behind) s += " This register doesn't have the new key yet: it gets it as soon as it connects to a register that has it.";
        else if (status.Unfinished) s += " This register is still locking its private data with it.";
        if (status.NotTaken.Count > 0)
            s += " Not yet on " + string.Join(", ", status.NotTaken.Select(n => list.Label(n) + (heard.TryGetValue(n, out DateTimeOffset at) ? " (last heard " + Heard(at) + ")" : " (not heard from)"))) + ".";
        return rolls.OwedLine() is { } tell ? s + "\n" + tell : s;
    }

    /// <summary>How a register that was added but has not connected is shown in the "last heard" column, with its pairing
    /// code.</summary>
    string NotCollected(UncollectedAdmission u) => $"Added {Heard(u.Since)}, not joined yet: no computer has connected as it (its pairing code {u.PairingCode})";

    /// <summary>A moment of contact, to the minute: today's shows the time only, any other day gets its date too.</summary>
    string Heard(DateTimeOffset at)
        => BusinessDate.Of(at) == BusinessDate.Of(_s.Clock.Now)
            ? ShopCoverage.Time(at)
            : at.ToString("d MMM", CultureInfo.InvariantCulture) + ", " + ShopCoverage.Time(at);

    /// <summary>Runs a note on the key rolls in the background; nothing without them.</summary>
    Task RollNotedAsync(Action<KeyRollDesk> note)
    {
        if (_s.KeyRolls is not { } rolls) return Task.CompletedTask;
        // Runs off the UI thread. The returned task ends when the note has run, and any exception
        // it throws surfaces there.
        return Task.Run(() => note(rolls));
    }

    /// <summary>Runs the key roll a retirement owes, in the background, records it when one was made, and returns whether the
    /// roll is still owed.</summary>
    async Task<bool> RollAfterRetireAsync(RegisterRecord retired, string why, Operator admin, AdminApprovalSigner? approval)
    {
        if (_s.KeyRolls is not { } rolls) return false;
        bool owed = false;
        // owed is captured by the lambda, so it is only read after the await, once the roll has
        // finished.
        KeyRollOutcome? outcome = await Task.Run(() =>
        {
            KeyRollOutcome? o = rolls.RollAfterRetire(why, retired.Station, admin, approval, out owed);
            if (o is not null) _s.RecordSecurity($"The lock on the shop's private data was changed after a retire: the company data key is now number {o.Roll.KeyNumber.ToString(CultureInfo.InvariantCulture)} (id {o.Roll.NewKeyId}), {why}.");
            return o;
        });
        return owed;
    }

    string Roll(KeyRollDesk rolls, string why, Operator admin)
    {
        try
        {
            KeyRollOutcome o = rolls.Roll(why, stolenRegister: null, admin: admin);
            string number = o.Roll.KeyNumber.ToString(CultureInfo.InvariantCulture);
            _s.RecordSecurity($"The lock on the shop's private data was changed: the company data key is now number {number} (id {o.Roll.NewKeyId}), {why}.");
            string holds = o.NotTaken.Count == 0 ? string.Empty : " Not yet on " + string.Join(", ", o.NotTaken.Select(_s.Registers.Current().Label)) + ": each gets it as it connects.";
            return $"The lock on the shop's private data was changed (key number {number}).{holds} Now, afterwards: " + string.Join(" ", KeyRollOutcome.ChangeAtSource);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return "The lock on the shop's private data was not changed: " + ex.Message; }
    }

    async Task RollKeyAsync()
    {
        if (Locked || _s.KeyRolls is not { } rolls) return;
        string? blocked = rolls.CannotRoll();
        // Checked before the dialog, so the staff are not asked for a reason and a PIN when the
        // roll cannot happen anyway.
        if (blocked is not null) { Message = blocked; return; }

        var dialog = new RollKeyViewModel(rolls.Status());
        if (!await _s.Dialogs.ShowAsync(dialog)) return;
        AuthorizationResult by = await _s.Authorization.RequireAsync(Permission.Registers, "Change the lock on the shop's private data");
        if (!by.Granted) { Message = "The lock on the shop's private data was not changed: the admin PIN was not given."; return; }
        // The reason recorded names the admin who gave the PIN, followed by the trimmed text from
        // the dialog.
        Message = Roll(rolls, "asked for by " + by.Operator.Name + ": " + dialog.Reason.Trim(), by.Operator);
        Refresh();
    }

    async Task RenameAsync()
    {
        if (Locked || SelectedRow is not { InUse: true } row) return;
        string label = _s.Registers.Current().Label(row.Number);
        var prompt = new PromptViewModel(
            "Rename " + label,
            $"The name staff see for Register {row.Number}, on screens and receipts:",
            row.Name == "-" ? string.Empty : row.Name,
            name => NameProblem(name) ?? _s.Registers.Current().NameTaken(name, [row.Number]));
        if (!await _s.Dialogs.ShowAsync(prompt)) return;
        AuthorizationResult authorised = await _s.Authorization.RequireAsync(Permission.Registers, "Rename " + label);
        if (!authorised.Granted) { Message = "Nothing was renamed: the admin PIN was not given."; return; }

        try
        {
            var desk = _s.RegisterDesk;
            Made(desk.Rename(row.Number, prompt.Text.Trim(), authorised.Operator), desk);
            // Raised only after the rename succeeded, with the same trimmed name that was saved.
            if (row.IsThis) ThisRegisterRenamed?.Invoke(this, prompt.Text.Trim());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { Message = ex.Message; }
        Refresh();
    }

    /// <summary>Why a register name would be refused, said as the staff need to change it: blank, too long, or refused by the
    /// card-number filter. The list's own refusal of a name already taken is added at the call site.</summary>
    public static string? NameProblem(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Type a name.";
        // The limit counts the trimmed name, so surrounding spaces do not count toward the 40.
        if (text.Trim().Length > 40) return "Keep it to 40 letters or fewer.";
        string[] refusals =
        [
            text
        ];
        return CardNumberFilter.RefusalFor(refusals);
    }

    /// <summary>How this register sees one of the shop's registers, said in full: how far it holds that register's sales and
    /// changes, and when that register was last heard from - or that it was added and has not joined yet.</summary>
    string Holds(int station)
    {
        string label = _s.Registers.Current().Label(station);
        RegisterProgress? received = _s.Coverage().Others.FirstOrDefault(o => o.Register == station);
        PeerHeartbeat? heard = _s.Peers.Latest.FirstOrDefault(h => h.Register == station);
        DateTimeOffset? last = heard?.HeardAt ?? received?.LastHeard;
        string part = received?.Through is { } through ? $"This register has {label}'s sales and changes up to {Heard(through)}." : $"This register has none of {label}'s sales and changes.";
        // A register that was added but never connected is described as waiting to join, whatever
        // the coverage says.
        if (_s.RegisterDesk.Uncollected().FirstOrDefault(u => u.Number == station) is { } waiting)
            return $"{label} was added {Heard(waiting.Since)} and has not joined yet: no computer has ever connected as it. {part}";
        return part + (last is { } at ? $" Last heard from {Heard(at)}." : " Not heard from.");
    }

    /// <summary>The newest contact seen with a register: its last connection to this register, or what it was known to hold for.</summary>
    DateTimeOffset? LastInTouch(int station)
    {
        RegisterProgress? received = _s.Coverage().Others.FirstOrDefault(o => o.Register == station);
        PeerHeartbeat? heard = _s.Peers.Latest.FirstOrDefault(h => h.Register == station);
        DateTimeOffset? contact = heard?.HeardAt ?? received?.LastHeard;
        DateTimeOffset? through = received?.Through;
        // Takes the later of the last contact and the holds-through time. When only one is known,
        // that one is used; when neither is, the result is null.
        return contact is { } c && through is { } t ? c > t ? c : t : contact ?? through;
    }

    Task<AuthorizationResult> RequireAdminAsync(string why)
    {
        return _s.Authorization.RequireAsync(Permission.Registers, why);
    }

    DateTimeOffset ClockNow()
    {
        return _s.Clock.Now;
    }
}
