using CommunityToolkit.Mvvm.ComponentModel;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Developer options on or off. A change to the flag is handed to Save once the setting has been
/// loaded, while the row is editable.
/// </summary>
public sealed partial class DeveloperOptionsChoice : ObservableObject
{
    // Setting On while loading would ring Save, so nothing is saved until the load has run.
    private bool _loaded;

    /// <summary>The flag now on the screen.</summary>
    [ObservableProperty]
    public partial bool On { get; set; }

    /// <summary>Whether a change to On is handed to Save.</summary>
    [ObservableProperty]
    public partial bool Editable { get; set; } = true;

    /// <summary>Called with the new flag when it changes. Set by the host.</summary>
    public Action<bool>? Save { get; init; }

    /// <summary>Load the flag into On without ringing Save.</summary>
    public void Load(bool value)
    {
        On = value;
        // The flag is raised after On is set, so the change notice from loading finds it false and
        // saves nothing.
        _loaded = true;
    }

    /// <summary>
    /// Only a real change reaches here, so setting On to its current value does not call Save.
    /// </summary>
    partial void OnOnChanged(bool value)
    {
        // A change while not editable is not saved later, even if Editable turns true again; the
        // screen then differs from what was saved.
        if (Editable && _loaded)
        {
            Save?.Invoke(value);
        }
    }
}
