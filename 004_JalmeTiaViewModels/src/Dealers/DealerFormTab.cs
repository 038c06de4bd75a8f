using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>A tax classification the vendor form offers, with its label.</summary>
public sealed record ClassificationChoice(TaxClassification? Value, string Label);

/// <summary>
/// One tab of the vendor form's rail.
/// </summary>
public sealed partial class DealerFormTab(RailAction action, DealerFormSection section)
    : ObservableObject
{
    public RailAction Action { get; } = action;
    public DealerFormSection Section { get; } = section;

    /// <summary>
    /// Observable so the rail can restyle a tab when the current section changes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCurrent { get; set; }
}
