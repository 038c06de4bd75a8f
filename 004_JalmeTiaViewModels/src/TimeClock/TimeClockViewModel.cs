using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;

namespace JalmeTia.ViewModels.TimeClock;

/// <summary>
/// The dialog the PIN pad opens for someone at the time clock.
///
/// Type your code, Enter, and you are clocked in, or out if you were in. What the punch says stays on
/// screen without anyone pressing OK, and the dialog stays open for the next person; a code that is not
/// accepted says so in words, inline.
/// </summary>
public sealed partial class TimeClockViewModel : PinDialogViewModel
{
    private readonly TimeClockDesk _desk;

    /// <summary>What the prompt says when there are people on the time clock.</summary>
    public const string Ask = "Type your clock code and Enter: it clocks you in, or out if you are in.";

    public TimeClockViewModel(TimeClockDesk desk, string stationName)
    {
        ArgumentNullException.ThrowIfNull(desk);
        _desk = desk;

        Title = "Time clock - " + stationName;
        // Book() is read once at construction, so people added while the dialog is open leave the
        // "nobody" prompt on screen until it is opened again.
        Prompt = desk.Book().Active.Count == 0
            ? "Nobody is on the time clock yet. An admin puts people on it, with their clock codes, in Settings (F12) > Time clock."
            : Ask;
    }

    public override string Title { get; }

    /// <summary>What the last punch said, one line per thing, for the pad's readout. Empty before the
    /// first one, and whenever a punch did not land (a wrong code) — that goes in Message instead.</summary>
    [ObservableProperty] public partial IReadOnlyList<string> Said { get; private set; } = Array.Empty<string>();

    /// <summary><see cref="Said"/> as the one line the pad shows.</summary>
    public string SaidText => string.Join(" ", Said);

    /// <summary>True when the last code typed was accepted — so the pad's readout can tint.</summary>
    [ObservableProperty] public partial bool Punched { get; private set; }

    protected override string FieldName => "Clock code";
    protected override string AcceptLabel => "Clock in / out";

    protected override bool OnAccepting()
    {
        var answer = _desk.Punch(Pin.Span);
        // Wipe runs straight after the punch, whatever it answered, so the typed code never stays
        // in Pin once the answer is known, including when it was refused.
        Wipe();
        Punched = answer.Punched;
        // A refused code clears Said, so the readout never keeps the previous person's punch next
        // to a new error.
        Said = answer.Punched ? answer.Lines : Array.Empty<string>();
        // Message is emptied on every accepted punch, so an old "not accepted" line does not sit
        // beside a good answer.
        Message = answer.Punched ? string.Empty : answer.Text;

        // A punch does not close the dialog: the next person can type theirs.
        return false;
    }

    /// <summary>What the PIN dialog offers, with its Esc replaced by Done and the help for Enter and Back
    /// said for the clock.</summary>
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        // The base Esc is dropped here and a Done entry takes its place below; Enter and Back keep
        // their commands and change only their help text.
        var actions = base.BuildActions().Where(a => a.Gesture != "Esc").Select(a => a.Gesture switch
        {
            "Enter" => a with { Help = "Clocks in whoever's code was typed - or out, if they are clocked in - and says how long they worked." },
            "Back" => a with { Help = "Deletes the last digit typed." },
            _ => a,
        }).ToList();

        // Esc closes the clock.
        actions.Insert(2,
            new RailAction("Esc", "Done", new RelayCommand(Cancel), RailTone.Normal, true) { Help = "Closes the time clock. The sale on screen is as it was." });
        return actions;
    }

    /// <summary>
    /// SaidText is computed from Said, so binders only hear of its change through this raise.
    /// </summary>
    partial void OnSaidChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(SaidText));
}
