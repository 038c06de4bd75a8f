using System.Collections.ObjectModel;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The options a plugin declared, as something a dialog can be built from: one <see cref="OptionEditorViewModel"/>
/// per option, and back again into the <see cref="PluginOptions"/> the store keeps.
/// </summary>
public sealed class PluginOptionsEditor
{
    private readonly IFolderOpener? _folders;
    private readonly ISecretProtector? _secrets;
    private readonly bool _developerOptions;

    // Kept because the service reads them and nothing in the dialog shows them - saving only what was on screen
    // would lose them.
    private PluginOptions _hidden;

    public PluginOptionsEditor(
        IFolderOpener? folders = null,
        ISecretProtector? secrets = null,
        bool developerOptions = false)
    {
        _folders = folders;
        _secrets = secrets;
        _developerOptions = developerOptions;
        _hidden = PluginOptions.Empty;
        Items = [];
    }

    public ObservableCollection<OptionEditorViewModel> Items { get; }

    /// <summary>
    /// Nothing to set - the plugin declared no options.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// Build the dialog from what the plugin declared and what is stored.
    /// </summary>
    /// <remarks>
    /// Without <c>developerOptions</c> anything marked <see cref="PluginOptionDescriptor.DeveloperOnly"/> is left
    /// OUT of the dialog.
    /// <br/>
    /// Their value is kept aside rather than shown, or <see cref="ToOptions"/> would rewrite what is stored from
    /// a window that never had them.
    /// </remarks>
    public void Load(IEnumerable<PluginOptionDescriptor> descriptors, PluginOptions stored)
    {
        ArgumentNullException.ThrowIfNull(descriptors);
        ArgumentNullException.ThrowIfNull(stored);

        Items.Clear();
        // Reset on every load, or hidden values from a plugin loaded earlier would be saved with
        // this one.
        _hidden = PluginOptions.Empty;

        // Hidden options are only those marked developer-only when developer options are off; an
        // option with nothing stored is not carried, so saving leaves it unset.
        foreach (var descriptor in descriptors.Where(d => !_developerOptions && d.DeveloperOnly))
        {
            if (stored.Values.TryGetValue(descriptor.Key, out var value)) _hidden = _hidden.With(descriptor.Key, value);
        }

        // The opposite filter to the one above, so each descriptor lands in exactly one of the two
        // places.
        foreach (var descriptor in descriptors.Where(d => _developerOptions || !d.DeveloperOnly))
        {
            // A secret's sealed text, untouched: this is a window OPEN onto a secret, not a way to read one.
            Items.Add(new OptionEditorViewModel(descriptor, descriptor.IsSecret ? stored.GetSealed(descriptor) : stored.Get(descriptor), _folders, _secrets));
        }
    }

    /// <summary>
    /// The first problem that stops the save, or <c>null</c>.
    /// </summary>
    public string? Problem => Items.Select(i => i.Problem).FirstOrDefault(p => p is not null);

    /// <summary>
    /// The options to save: every option the screen did not show, carried over exactly as it was, then each of
    /// the ones that did.
    /// </summary>
    public PluginOptions ToOptions() => Items.Aggregate(
        _hidden,
        (options, item) => options.With(item.Descriptor.Key, item.ToStored()));
}
