using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// The base for a modal dialog. Owns the keycap actions — the Enter and Esc pair that run
/// <see cref="Accept"/> and <see cref="Cancel"/> — and the single close edge the host listens on.
/// </summary>
/// <remarks>
/// <para>
/// Deriving classes build their actions in <see cref="BuildActions"/> (or override
/// <see cref="AcceptLabel"/> / <see cref="CanAccept"/> to change just half of the
/// default pair) and put their own bindable parameters as plain properties.
/// </para>
/// <para>
/// <b>One definition of Enter and Esc.</b> <see cref="Accept"/> runs
/// <see cref="CanAccept"/> and then <see cref="OnAccepting"/>: when <c>CanAccept</c> holds but
/// <c>OnAccepting</c> does not, the accept is swallowed and the dialog stays open.
/// <c>RefreshActions</c> re-queries the commands (call it when a property behind one of
/// them changes), and <c>RebuildActions</c> drops the set and raises
/// <see cref="Actions"/> plus <see cref="LiveKeys"/> so a different set appears.
/// <see cref="LiveKeys"/> defaults to <see cref="Actions"/>.
/// </para>
/// <para>
/// <see cref="Branding"/> is what a dialog asks of the host that shapes it; none by default.
/// <see cref="CreamPage"/> holds when the dialog brings a branding.
/// </para>
/// </remarks>
public abstract class DialogViewModel : ObservableObject
{
    /// <summary>
    /// Null until first read and again after RebuildActions, so the set is built lazily once per
    /// rebuild.
    /// </summary>
    private IReadOnlyList<RailAction>? _actions;

    /// <summary>The dialog's name.</summary>
    public abstract string Title { get; }

    /// <summary>
    /// The same list instance is returned until RebuildActions clears it, which keeps command
    /// identity stable for bindings.
    /// </summary>
    public IReadOnlyList<RailAction> Actions => _actions ??= BuildActions();

    public virtual IReadOnlyList<RailAction> LiveKeys => Actions;

    public virtual string? ShadeText => null;

    /// <summary>Whether a desk may put this dialog aside.</summary>
    public virtual bool CanBeDismissed => true;

    public virtual DialogBranding? Branding => null;

    public virtual bool CreamPage => Branding is not null;

    /// <summary>The answer, once the dialog has closed.</summary>
    public bool? Result { get; private set; }

    /// <summary>
    /// Raised at most once per dialog, because Close ignores every call after the first.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    protected virtual IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", AcceptLabel, new RelayCommand(Accept, CanAccept), RailTone.Primary, true, null),
        new RailAction("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal, true, null),
    ];

    protected virtual string AcceptLabel => "OK";

    protected virtual bool CanAccept() => true;

    public void Accept()
    {
        // CanAccept is checked again here, so Enter pressed through any path never closes a dialog
        // the command would refuse; a false OnAccepting keeps it open.
        if (CanAccept() && OnAccepting())
            Close(true);
    }

    public void Cancel() => Close(false);

    protected virtual bool OnAccepting() => true;

    protected void Close(bool accepted)
    {
        // The first answer wins: a Cancel after Accept, or a second Accept, leaves Result
        // unchanged and raises nothing.
        if (Result.HasValue)
            return;
        // Result is set before the event so handlers already see the answer.
        Result = accepted;
        CloseRequested?.Invoke(this, accepted);
    }

    protected void RebuildActions()
    {
        // Clearing the cache before raising makes listeners that re-read Actions get a freshly
        // built set.
        _actions = null;
        OnPropertyChanged(nameof(Actions));
        // LiveKeys is raised too because by default it forwards Actions, and an override may also
        // depend on them.
        OnPropertyChanged(nameof(LiveKeys));
    }

    protected void RefreshActions()
    {
        // Reading Actions here builds the set if it has not been built yet.
        foreach (var action in Actions)
            action.Command.NotifyCanExecuteChanged();
    }
}
