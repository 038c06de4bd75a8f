using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

public sealed partial class PromptViewModel(string title, string label, string text = "",
    Func<string, string?>? validate = null, string? acceptLabel = null,
    bool refuseCardNumbers = true, DialogBranding? branding = null, string? heading = null) : DialogViewModel
{
    /// <summary>
    /// Without a validator every text passes the second check.
    /// </summary>
    private readonly Func<string, string?> _validate = validate ?? (_ => null);
    private readonly bool _refuseCardNumbers = refuseCardNumbers;
    private readonly string? _acceptLabel = acceptLabel;

    public override DialogBranding? Branding { get; } = branding;

    /// <summary>The heading of the dialog body.</summary>
    public string Heading { get; } = heading ?? title;

    public override string Title { get; } = title;
    protected override string AcceptLabel => _acceptLabel ?? base.AcceptLabel;

    public string Label { get; } = label;

    [ObservableProperty]
    public partial string Text { get; set; } = text;

    [ObservableProperty] public partial string? Problem { get; set; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", AcceptLabel, new RelayCommand(Accept, CanAccept), RailTone.Primary)
        {
            Help = "Takes what was typed, once it passes the check.",
        },
        new RailAction("Esc", Branding is null ? "Cancel" : "Back", new RelayCommand(Cancel))
        {
            Help = Branding is null
                ? "Closes this; nothing typed here is kept."
                : "Goes back to the backups; nothing typed here is kept.",
        },
    ];

    protected override bool OnAccepting()
    {
        // The card-number refusal runs first; the caller's validator only sees text that passed
        // it.
        string? problem = _refuseCardNumbers ? CardNumberFilter.RefusalFor(Text) : null;
        // Null text is passed on as "" so validators need not handle null.
        problem ??= _validate(Text ?? string.Empty);
        Problem = problem;
        return Problem is null;
    }

    /// <summary>
    /// Typing clears the error so it only describes the text that was refused.
    /// </summary>
    partial void OnTextChanged(string value) { Problem = null; }
}
