using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Store;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// F6's prompt: a store discount as a percentage or a dollar amount, with a toggle
/// between the two where the mode allows both.
/// </summary>
public sealed partial class StoreDiscountPromptViewModel : DialogViewModel
{
    private readonly Func<string, string?> _validate;

    public StoreDiscountPromptViewModel(StoreDiscountMode mode, string label, string text, Func<string, string?> validate)
    {
        Mode = mode;
        Label = label;
        // In DollarsOnly mode a value not already in dollars is discarded and the field starts as a
        // lone "$", so the cashier types straight into a dollar amount.
        Text = mode == StoreDiscountMode.DollarsOnly && !DiscountKind.InDollars(text) ? "$" : text;
        _validate = validate;
        // The toggle can only run when the mode allows both kinds; with one kind there is nothing
        // to switch to.
        ToggleKindCommand = new RelayCommand(() => SetKind(!InDollars), () => PercentAllowed && DollarsAllowed);
    }

    public override string Title => "Store discount (F6)";
    public StoreDiscountMode Mode { get; }
    public string Label { get; }
    public bool PercentAllowed => StoreDiscounts.PercentAllowed(Mode);
    public bool DollarsAllowed => StoreDiscounts.DollarsAllowed(Mode);

    /// <summary>
    /// The raw text - a number, or that number with a `$` in front - which is what the
    /// entry field is bound to. `Amount` is the number on its own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InDollars), nameof(Amount))]
    public partial string? Text { get; set; }

    /// <summary>The number part of <see cref="Text"/>.</summary>
    public string? Amount
    {
        get => DiscountKind.Number(Text);
        // Setting the number keeps the current unit, so "$5" set to "7" becomes "$7".
        set => Text = DiscountKind.Compose(value, InDollars);
    }

    /// <summary>The UNIT <see cref="Text"/> is in right now - a `$` in front of it, or not.</summary>
    public bool InDollars => DiscountKind.InDollars(Text);

    [ObservableProperty]
    public partial string? Problem { get; set; }

    /// <summary>Clears a stale problem as soon as the cashier starts typing again.</summary>
    partial void OnTextChanged(string? value) => Problem = null;

    /// <summary>
    /// The command that toggles between a percentage and a dollar amount.
    /// </summary>
    public IRelayCommand ToggleKindCommand { get; }

    /// <summary>
    /// Switches to a percentage or a dollar amount, when the mode allows that kind.
    /// </summary>
    public void SetKind(bool dollars)
    {
        // A kind the mode does not allow is ignored silently and the text stays as it was.
        if (dollars ? DollarsAllowed : PercentAllowed)
            Text = DiscountKind.WithKind(Text, dollars);
    }

    /// <summary>
    /// Refuses card digits before the caller's validator sees the value; each caller
    /// keeps its own bounds.
    /// </summary>
    protected override bool OnAccepting()
    {
        // The card filter runs first, and the caller's validator is skipped once it refuses. A
        // null text reaches the validator as an empty string.
        var refused = CardNumberFilter.RefusalFor(Text) ?? _validate(Text ?? string.Empty);
        // Written even on success, so a problem from an earlier attempt does not stay on screen.
        Problem = refused;
        return refused is null;
    }
}
