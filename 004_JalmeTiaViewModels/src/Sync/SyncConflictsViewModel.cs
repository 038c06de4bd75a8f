namespace JalmeTia.ViewModels.Sync;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;

/// <summary>What crossed between the registers, and each decision the admin makes about it. It is
/// the desk's promise kept in a window: nothing dissolves two registers' disagreement into one
/// silently, and nothing holds more of the shop than the disagreement needs while it waits.</summary>
public sealed partial class SyncConflictsViewModel : DialogViewModel
{
    /// <summary>The most answers a conflict offers; the screen numbers its choices 1-5 by
    /// position.</summary>
    public const int MostChoices = 5;

    /// <summary>"7 things crossed between the registers"; one reads with "thing" too.</summary>
    private static string Things(int n) => n == 1 ? "1 thing" : $"{n.ToString(CultureInfo.InvariantCulture)} things";

    private readonly RegisterServices _s;

    private readonly ConflictDesk _desk;

    private readonly AuthorizationResult _admin;

    private readonly AdminApprovalSigner? _approval;

    public List<ConflictDecision> Decided { get; } = [];

    public override string Title => "What crossed between the registers";

    public string Heading => Rows.Count == 0
        ? "Everything is decided."
        : $"{Things(Rows.Count)} crossed between the registers - apart, or at the same moment - " +
          $"and {(Rows.Count == 1 ? "needs" : "need")} an admin to decide. Each says which. Until each is " +
          "decided, only what it names is held; everything else carries on.";

    [ObservableProperty] public partial IReadOnlyList<ConflictRow> Rows { get; private set; } = [];

    [ObservableProperty] public partial ConflictRow? SelectedRow { get; set; }

    /// <summary>The ways out of the selected conflict, at most <see cref="MostChoices"/>, numbered
    /// from <c>1</c>.</summary>
    public IReadOnlyList<ConflictChoiceRow> Choices
    {
        get
        {
            if (SelectedRow is not { } row)
            {
                return [];
            }

            return [.. row.Conflict.Choices.Take(MostChoices).Select((c, i) => new ConflictChoiceRow(
                (i + 1).ToString(CultureInfo.InvariantCulture), c))];
        }
    }

    [ObservableProperty] public partial string? Message { get; private set; } = string.Empty;

    /// <param name="admin">The admin's granted reading, held for the whole screen; decisions are
    /// taken in that admin's name.</param>
    /// <param name="approval">The admin's approval, handed to the desk with each decision when the
    /// desk asks for proof.</param>
    public SyncConflictsViewModel(RegisterServices services, ConflictDesk desk,
        AuthorizationResult admin, AdminApprovalSigner? approval = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(desk);
        ArgumentNullException.ThrowIfNull(admin);
        _s = services;
        _desk = desk;
        _admin = admin;
        _approval = approval;
        Load();
    }

    public static string KeysLine => "Up and Down pick a conflict; 1 to 5 pick its answer. Esc leaves the rest for later.";

    /// <returns>What was decided: empty when the admin left without deciding anything newly.</returns>
    public static async Task<IReadOnlyList<ConflictDecision>> AskAsync(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        ConflictDesk? desk = services.Conflicts;
        IReadOnlyList<SyncConflict>? open = desk?.Open();
        if (desk is null || open is null || open.Count == 0)
        {
            return [];
        }

        // The prompt closes itself the moment the last conflict is decided elsewhere.
        Action? closePrompt = null;
        void Watch(object? sender, EventArgs e)
        {
            if (closePrompt is not null && desk.Open().Count == 0)
            {
                // The handler is cleared before it is called, so a second Changed event arriving
                // during close() can't close the prompt twice.
                Action close = closePrompt;
                closePrompt = null;
                close();
            }
        }

        if (services.LinkWatch is { } link)
        {
            link.Changed += Watch;
        }

        AuthorizationResult admin;
        try
        {
            admin = await services.Authorization.RequireAsync(Permission.SyncConflicts,
                $"{Things(open.Count)} crossed between the registers - apart, or at the same moment - and " +
                $"{(open.Count == 1 ? "needs" : "need")} deciding", whilePrompting: close => closePrompt = close);
        }
        finally
        {
            // Once the authorisation prompt is gone, a late Changed event must not call a close
            // action that belongs to a dismissed prompt.
            closePrompt = null;
            if (services.LinkWatch is { } done)
            {
                done.Changed -= Watch;
            }
        }

        // The conflicts may all have been decided elsewhere while the prompt was open; in that
        // case the screen is not shown.
        if (!admin.Granted || desk.Open().Count == 0)
        {
            return [];
        }

        // The admin's approval, when the desk asks for proof, is held for as long as the screen shows.
        AdminApprovalSigner? approval = desk.RequiresProof ? services.Pins.TakeApproval(admin.Operator.Id) : null;
        try
        {
            SyncConflictsViewModel screen = new(services, desk, admin, approval);
            await services.Dialogs.ShowAsync(screen);
            return screen.Decided;
        }
        finally
        {
            // The approval is disposed only after the screen has closed, so every decision made on
            // the screen can still hand it to the desk.
            approval?.Dispose();
        }
    }

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        List<RailAction> actions = [];
        foreach (ConflictChoiceRow row in Choices)
        {
            // Each lambda gets its own copy of the row, so every command decides on the choice it
            // was built for.
            ConflictChoiceRow picked = row;
            IAsyncRelayCommand choose = new AsyncRelayCommand(() => DecideAsync(picked.Choice));
            actions.Add(new RailAction("D" + picked.Key, picked.Choice.Label, choose,
                picked.Key == "1" ? RailTone.Primary : RailTone.Normal, ShowOnRail: true, KeyLabel: picked.Key)
            {
                // The same word by the physical key and the numpad's.
                Help = picked.Choice.Does,
            });
            // The numpad entry shares the command and key label with the physical-key entry, so
            // either key makes the same choice.
            actions.Add(new RailAction("NumPad" + picked.Key, picked.Choice.Label, choose, ShowOnRail: false,
                KeyLabel: picked.Key)
            {
                Help = picked.Choice.Does,
            });
        }

        actions.Add(new RailAction("Up", "Previous", new RelayCommand(() => Move(-1)), ShowOnRail: false) { Help = "Highlights the conflict above." });
        actions.Add(new RailAction("Down", "Next", new RelayCommand(() => Move(1)), ShowOnRail: false) { Help = "Highlights the conflict below." });
        actions.Add(new RailAction("Esc", Rows.Count == 0 ? "Close" : "Later", new RelayCommand(Cancel), ShowOnRail: true)
        {
            Help = "Closes the list. What is not decided stays held, and the register asks again later; " +
                "Settings > Registers, Alt-C, opens it at any time.",
        });
        return actions;
    }

    partial void OnSelectedRowChanged(ConflictRow? value)
    {
        OnPropertyChanged(nameof(Choices));
        // The rail's numbered actions come from Choices, so they are rebuilt whenever the
        // selection changes. Otherwise a number key would still answer the previous conflict.
        RebuildActions();
    }

    private void Load(string? keep = null)
    {
        List<ConflictRow> rows = [];
        rows.AddRange(_desk.Open().Select(c => new ConflictRow(c)));
        Rows = [.. rows];
        // Reloading keeps the same conflict selected when it is still open. If it is gone, the
        // first row is selected, and with no rows the selection becomes null.
        SelectedRow = Rows.FirstOrDefault(r => r.Conflict.Key == keep) ?? Rows.FirstOrDefault();
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Choices));
        RebuildActions();
    }

    private void Move(int by)
    {
        if (Rows.Count == 0)
        {
            return;
        }

        // With nothing selected, at is -1, so Down lands on row 0 and Up is clamped to row 0 as
        // well.
        int at = SelectedRow is null ? -1 : Rows.ToList().IndexOf(SelectedRow);
        SelectedRow = Rows[Math.Clamp(at + by, 0, Rows.Count - 1)];
    }

    /// <summary>Asks for the admin PIN when this register needs a change to a user approved; a
    /// register locked by the PIN check cancels every dialog.</summary>
    private async Task<bool> UserChangeApprovedAsync(string what)
    {
        if (!_s.Pins.UserChangeNeedsApproval)
        {
            return true;
        }

        bool approved = await _s.Dialogs.ShowAsync(SecuritySectionViewModel.ApprovalPrompt(what,
            _s.Pins.SharedAdminPinMode,
            pin => _s.Pins.CheckAdmin(pin, true,
                "the admin PIN to approve a change to a user (Settings > Security)")));
        // The lock check comes before the answer: once the PIN check has locked the register,
        // every dialog is cancelled and the choice is refused, even if the prompt returned
        // approved.
        if (_s.Pins.IsLocked)
        {
            _s.Dialogs.CancelAll();
            return false;
        }

        if (!approved)
        {
            Message = "Not taken: no admin PIN was typed to approve the change to the user.";
        }

        return approved;
    }

    public async Task DecideAsync(ConflictChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (SelectedRow is not { } row)
        {
            return;
        }

        // An answer that changes a user is itself a change to a user, so it needs the admin PIN
        // that every change to a user needs.
        if (choice.Effect.ChangesUser && !await UserChangeApprovedAsync(row.Title + ": " + choice.Label))
        {
            return;
        }

        // The desk applies its own word: this screen owns no store, so what an answer changes is
        // changed wherever the desk was built.
        ConflictDecision decided;
        try
        {
            decided = _desk.Decide(row.Conflict, choice, null, _s.PostedBy(_admin), _approval);
        }
        catch (Exception refused) when (refused is InvalidOperationException or ArgumentException)
        {
            // When the desk decides nothing, the list is reloaded around the same conflict, so the
            // admin sees its current state and can try again.
            Message = refused.Message;
            Load(row.Conflict.Key);
            return;
        }

        // Decided builds up across the whole screen and is what AskAsync returns, so each call
        // only adds to it.
        Decided.Add(decided);

        // Rows still holds the list from before this decision, so this test is true only if the
        // list was already empty. Load below refreshes Rows.
        if (Rows.Count == 0)
        {
            Message = "Decided: everything is decided.";
            Close(true);
            return;
        }

        Message = $"Decided: {row.Title}";
        Load();
    }
}
