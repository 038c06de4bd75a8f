using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Sync;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// Another shop's register was seen on this network: Y ignores that account on this register
/// from now on; N puts the warning away until the program next opens.
/// </summary>
public sealed class OtherShopWarningViewModel(OtherShopSighting sighting) : DialogViewModel
{
    public override string Title => "Another shop's register on this network";

    public OtherShopSighting Sighting { get; } = sighting;

    public string Message =>
        $"{Sighting.Label} is on this network. It belongs to a different account, so nothing is shared with it either way. " +
        "Y ignores that account on this register from now on (Settings > Registers stops ignoring it); N says nothing more about it until the program next opens.";

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Y", "Ignore that account", new RelayCommand(Accept), RailTone.Primary)
        {
            Help = "This register says nothing more about that account's registers, until Settings > Registers stops ignoring it.",
        },
        new("N", "Not now", new RelayCommand(Cancel))
        {
            Help = "Puts the warning away until the program next opens.",
        },
        new("Esc", "Not now", new RelayCommand(Cancel), RailTone.Normal, false)
        {
            Help = "Puts the warning away until the program next opens.",
        },
    ];
}
