/*
 * Pairs a Guid that is fixed at construction with a Name whose toolkit-generated setter raises
 * change notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalmeTia.ViewModels.Settings;

public sealed partial class CheckBookRow : ObservableObject
{
    public CheckBookRow(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }

    [ObservableProperty]
    public partial string Name { get; set; }
}
