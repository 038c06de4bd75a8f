/*
 * A yes-or-no dialog whose Y key accepts and whose N and Esc keys both cancel under the same
 * label; the heading falls back to the title.
 */
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// Destructive defaults to true, so a caller wanting the yes key in Primary tone rather than Danger
/// must pass false.
/// </summary>
public sealed class ConfirmViewModel(string title, string message, string yesLabel, bool destructive = true,
    string noLabel = "No", DialogBranding? branding = null, string? heading = null) : DialogViewModel
{
    public override string Title { get; } = title;
    public string Message { get; } = message;

    public override DialogBranding? Branding { get; } = branding;

    /// <summary>The heading of the dialog body.</summary>
    public string Heading { get; } = heading ?? title;
    /// <summary>The keys for the answer: Y for yes, N or Esc for no.</summary>
    public string KeysLine => $"Y for {yesLabel.ToLowerInvariant()}, N or Esc for {noLabel.ToLowerInvariant()}.";

    /// <summary>
    /// Esc repeats N's Cancel but passes an explicit false where N keeps the default.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Y", yesLabel, new RelayCommand(Accept), destructive ? RailTone.Danger : RailTone.Primary),
        new("N", noLabel, new RelayCommand(Cancel)),
        new("Esc", noLabel, new RelayCommand(Cancel), RailTone.Normal, false),
    ];
}
