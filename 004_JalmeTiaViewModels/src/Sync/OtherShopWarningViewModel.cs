using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Sync;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// The warning that another shop's register was seen on this network: Y ignores that account on this
/// register from now on, N or Esc lets it be until the program next opens.
/// </summary>
public sealed class OtherShopWarningViewModel(OtherShopSighting sighting) : DialogViewModel
{
    public override string Title => "Another shop's register on this network";

    public string Message { get; } = "Another shop's register is on this network (" + sighting.Label
        + "): it belongs to a different account, so nothing is shared either way. Ignore that account on this register? "
        + "Yes: no warning about its registers again, until Settings > Registers stops ignoring it (Alt-I). "
        + "No: no warning about it again until the program next opens.";

    /// <summary>The keys for the answer: Y for yes, N or Esc for no.</summary>
    public static string KeysLine => "Y to ignore that account, N or Esc for not now.";

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Y", "Ignore that account", new RelayCommand(Accept), RailTone.Primary),
        new("N", "Not now", new RelayCommand(Cancel)),
        new("Esc", "Not now", new RelayCommand(Cancel), RailTone.Normal, false),
    ];
}
