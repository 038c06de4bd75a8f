using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// Lock JalmeTia: takes the screen over so the cashier can step away from the till
/// without leaving it signed in, and unlocks on the PIN of whoever locked it.
///
/// When someone locked it, the unlock offers the admin PIN as well as the cashier's own.
/// An admin unlock may ask whether to carry on under the admin's name or under the cashier
/// who locked it. When no one is signed in, Unlock opens it straight away.
/// </summary>
public sealed class LockViewModel : PinDialogViewModel
{
    private readonly Operator? _lockedBy;
    private readonly PinChecker _cashier, _admin;
    private readonly Func<Operator, Operator?, bool> _askCarryOn;
    private LockStep _step;

    public string CarryOnLine { get; private set; } = string.Empty;

    /// <summary>
    /// A null lockedBy means no one was signed in, so Unlock opens at once and no admin unlock is
    /// offered.
    /// </summary>
    public LockViewModel(string storeName, string stationLine, Operator? lockedBy, string saleWaiting, PinChecker cashier, PinChecker admin, Func<Operator, Operator?, bool> askCarryOn)
    {
        StoreName = storeName;
        StationLine = stationLine;
        _lockedBy = lockedBy;
        SaleWaiting = saleWaiting;
        _cashier = cashier;
        _admin = admin;
        _askCarryOn = askCarryOn;
    }

    public override string Title => "Locked";

    public string ProductName => "GT-Mall-Manager";
    public string StoreName { get; }
    public string StationLine { get; }

    public string LockedLine => _lockedBy is null ? "Locked"
        : string.IsNullOrWhiteSpace(_lockedBy.Name) ? "Locked - someone is signed in" : $"Locked by {_lockedBy.Name}";

    public string SaleWaiting { get; }
    public LockStep Step
    {
        get => _step;
        private set
        {
            // Listeners are told of a step change only when the step really changes; TakesPin and
            // StepLine depend on the step, so they are announced along with it.
            if (EqualityComparer<LockStep>.Default.Equals(_step, value)) return;
            OnPropertyChanging();
            OnPropertyChanging(nameof(TakesPin));
            OnPropertyChanging(nameof(StepLine));
            _step = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TakesPin));
            OnPropertyChanged(nameof(StepLine));
        }
    }

    public bool TakesPin => Step is LockStep.CashierPin or LockStep.AdminPin;

    public string StepLine => Step switch
    {
        LockStep.CashierPin => (_lockedBy is null || string.IsNullOrWhiteSpace(_lockedBy.Name) ? "The cashier's" : $"{_lockedBy.Name}'s") + " PIN, then Enter. Alt+A: the admin instead.",
        LockStep.AdminPin => "The admin PIN, then Enter. Esc goes back.",
        LockStep.CarryOn => CarryOnLine,
        _ => string.Empty,
    };

    /// <summary>The admin who unlocked it, null for a plain cashier unlock.</summary>
    public Operator? OpenedByAdmin { get; private set; }

    /// <summary>After an admin unlock: true = carry on under the admin's own name, false = under the cashier who locked it (the one signed in). Ignored for a plain cashier unlock.</summary>
    public bool CarryOnAsAdmin { get; private set; }

    public override string ShadeText => "Locked";
    public override bool CanBeDismissed => false;
    protected override string FieldName => Step is LockStep.AdminPin ? "Admin PIN" : "PIN";

    /// <summary>Unlock from the Locked screen: straight away when no one locked it, otherwise ask for the PIN.</summary>
    public bool Unlock()
    {
        if (Step != LockStep.Locked) return false;
        if (_lockedBy is null)
        {
            Close(true);
            return true;
        }
        GoTo(LockStep.CashierPin);
        return true;
    }

    /// <summary>
    /// Each step change wipes the PIN typed so far and any message, so nothing carries over between
    /// the cashier and admin prompts.
    /// </summary>
    private void GoTo(LockStep step)
    {
        Wipe();
        Message = string.Empty;
        Step = step;
        RebuildActions();
    }

    /// <summary>
    /// Enter only works on a PIN step and only once at least four digits are typed.
    /// </summary>
    protected override bool CanAccept() => TakesPin && DigitCount >= PinRules.MinLength;

    protected override bool OnAccepting()
    {
        var isAdmin = Step == LockStep.AdminPin;
        // The PIN is wiped right after the check, before any outcome is handled, so no path leaves
        // it in memory.
        var check = (isAdmin ? _admin : _cashier)(Pin.Span);
        Wipe();
        // Busy closes the dialog as not accepted instead of leaving it open as a wrong PIN would,
        // so the checker's own message is what shows.
        if (check.Outcome == PinCheckOutcome.Waiting)
        {
            Message = check.Message;
            Close(false); // the blackout notice, not a wrong PIN
            return false;
        }
        if (!check.IsCorrect)
        {
            Message = check.Message; // the dialog stays, with the checker's own wording
            return false;
        }
        // The carry-on question is asked only for an admin unlock of a till someone locked, and
        // only when the callback asks for it; the dialog then stays open on the Y/N step instead
        // of closing.
        if (isAdmin && check.Who is { } admin && _lockedBy is { } cashier && _askCarryOn(admin, cashier))
        {
            OpenedByAdmin = admin;
            CarryOnLine = $"{admin.Name} opened it. Y: carry on as {admin.Name}. N: carry on as {(string.IsNullOrWhiteSpace(cashier.Name) ? "the cashier signed in" : cashier.Name)}.";
            GoTo(LockStep.CarryOn);
            return false;
        }
        // A cashier unlock leaves OpenedByAdmin null; an admin unlock that skips the question
        // records the admin, while CarryOnAsAdmin stays false.
        OpenedByAdmin = isAdmin ? check.Who : null;
        return true;
    }

    private void CarryOn(bool asAdmin)
    {
        CarryOnAsAdmin = asAdmin;
        Close(true);
    }

    /// <summary>
    /// The rail depends on the step, so it is rebuilt on every step change.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() => Step switch
    {
        LockStep.Locked =>
        [
            new RailAction("U", "Unlock", new RelayCommand(() => Unlock()), RailTone.Primary) { Help = "The PIN of the cashier who locked it - or, with cashier logins off, opens it." },
            new RailAction("Alt+U", "Unlock", new RelayCommand(() => Unlock()), RailTone.Normal, ShowOnRail: false),
            .. _lockedBy is null ? Array.Empty<RailAction>() : new[]
            {
                new RailAction("A", "Admin unlock", new RelayCommand(() => GoTo(LockStep.AdminPin)) ) { Help = "The admin PIN instead." },
                new RailAction("Alt+A", "Admin unlock", new RelayCommand(() => GoTo(LockStep.AdminPin)), RailTone.Normal, ShowOnRail: false),
            },
        ],
        LockStep.CarryOn => new[]
        {
            new RailAction("Y", "Carry on as " + OpenedByAdmin?.Name, new RelayCommand(() => CarryOn(true)), RailTone.Primary),
            new RailAction("N", "Carry on as the cashier", new RelayCommand(() => CarryOn(false))),
            new RailAction("Esc", "Carry on as the cashier", new RelayCommand(() => CarryOn(false)), RailTone.Normal, ShowOnRail: false),
        },
        _ => [
            .. base.BuildActions().Where(a => a.Gesture != "Esc"), // the base's own Esc gives way to Back below
            new RailAction("Esc", "Back", new RelayCommand(() => GoTo(Step == LockStep.AdminPin ? LockStep.CashierPin : LockStep.Locked))),
            .. Step == LockStep.CashierPin ? new[]
            {
                new RailAction("Alt+A", "Admin PIN instead", new RelayCommand(() => GoTo(LockStep.AdminPin))),
            } : [],
        ],
    };
}
