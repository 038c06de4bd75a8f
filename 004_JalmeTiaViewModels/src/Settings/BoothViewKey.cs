using JalmeTia.ViewModels.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalmeTia.ViewModels.Settings;

/// <summary>The button's action paired with whether it is the board being shown.</summary>
public sealed partial class BoothViewKey : ObservableObject
{
    /// <summary>
    /// The action is fixed for the key's life; only IsCurrent changes, so a bound button can
    /// restyle without the key being replaced.
    /// </summary>
    public BoothViewKey(RailAction action) => this.Action = action;

    public RailAction Action { get; }

    [ObservableProperty]
    public partial bool IsCurrent { get; set; }
}
