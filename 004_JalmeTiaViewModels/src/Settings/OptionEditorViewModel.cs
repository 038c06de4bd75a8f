using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One option a dialog shows: a label, and a way to change it that suits what the value is.
/// </summary>
public sealed partial class OptionEditorViewModel : ObservableObject
{
    private readonly ISecretProtector _secrets;
    private readonly SecretState _loadedState;

    // A secret is never kept as the text it was typed as. What is here is either sealed text carried over from
    // the store untouched, a replacement typed this session, or nothing at all.
    private readonly string _sealed = string.Empty;
    private string? _replacement;
    private bool _cleared;

    public OptionEditorViewModel(
        PluginOptionDescriptor descriptor,
        string value,
        IFolderOpener? folders = null,
        ISecretProtector? secrets = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        Descriptor = descriptor;
        _secrets = secrets ?? NoSecretProtector.Instance;

        if (descriptor.IsSecret)
        {
            // The sealed text leaves through ToStored once, untouched, or not at all.
            Value = string.Empty;
            // A null stored value becomes empty, so ToStored hands back empty rather than null
            // when nothing is typed or cleared.
            _sealed = value ?? string.Empty;
            // The state is read once, from the sealed text as loaded, so later typing or clearing
            // never changes what "as loaded" means for the status and the clear command.
            _loadedState = PluginOptions.Empty.With(descriptor.Key, _sealed).GetSecret(descriptor, _secrets).State;
        }
        else
        {
            Value = value;
        }

        var opener = folders ?? new NoFolderOpener();
        OpenFolderCommand = new RelayCommand(
            () => opener.Open(Value.Trim()),
            () => Type == PluginOptionType.Folder && !string.IsNullOrWhiteSpace(Value));

        // Clear can run while something typed is waiting, or while a loaded secret is still there
        // and not yet cleared; with nothing loaded and nothing typed there is nothing to take
        // away.
        ClearSecretCommand = new RelayCommand(ClearSecret, () => IsSecret && (_replacement is not null || !_cleared && _loadedState != SecretState.NotSet));
    }

    public bool IsSecret => Descriptor.IsSecret;

    /// <summary>
    /// What the service will do with this when you save, in words that fit a plugin this dialog knows nothing about.
    /// </summary>
    public string SecretStatus => IsSecret
        ? _replacement is not null ? "New value typed - kept when you save"
            : _cleared ? "Cleared - removed when you save"
            : _loadedState switch
            {
                SecretState.Set => "Set",
                SecretState.Unreadable => Descriptor.EnterAgainMessage,
                _ => "Not set",
            }
        : string.Empty;

    /// <summary>
    /// The sealed secret is there, the key will not open it, and nothing has been typed to replace it: careful,
    /// because saving as it stands takes the secret away.
    /// </summary>
    public bool SecretNeedsEntering => IsSecret && _replacement is null && !_cleared && _loadedState == SecretState.Unreadable;

    public bool HasNewSecret => _replacement is not null;

    public IRelayCommand ClearSecretCommand { get; }

    /// <summary>
    /// Take a secret as typed, even empty: that takes back what was typed before. Nothing but a secret can be
    /// entered this way.
    /// </summary>
    public void EnterSecret(string typed)
    {
        if (!IsSecret) return;

        // Empty text drops the replacement but leaves a clear in place: typing and then erasing
        // returns to cleared, not to the loaded secret.
        _replacement = string.IsNullOrEmpty(typed) ? null : typed;
        SecretChanged();
    }

    private void ClearSecret()
    {
        _replacement = null;
        _cleared = true;
        SecretChanged();
    }

    private void SecretChanged()
    {
        OnPropertyChanged(nameof(SecretStatus));
        OnPropertyChanged(nameof(SecretNeedsEntering));
        OnPropertyChanged(nameof(HasNewSecret));
        ClearSecretCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The saved text for this option. A secret is never this text: what is written away is either a sealed
    /// value carried over untouched, a replacement protected with <see cref="ISecretProtector.Protect"/>, or
    /// nothing at all - and nothing the user typed sits in the store in the clear.
    /// </summary>
    public string ToStored()
    {
        if (!IsSecret) return Value;
        // Protect is called on every ToStored, so each save seals the replacement afresh.
        if (_replacement is not null) return _secrets.Protect(_replacement);
        // Cleared writes empty; otherwise the loaded sealed text goes back byte for byte, even
        // when the key cannot open it.
        return _cleared ? string.Empty : _sealed;
    }

    /// <summary>
    /// Open this folder in Explorer, for a <see cref="PluginOptionType.Folder"/> whose <see cref="Value"/> is a
    /// real path. Can't run until there is one.
    /// </summary>
    public IRelayCommand OpenFolderCommand { get; }

    public PluginOptionDescriptor Descriptor { get; }

    public string Label => Descriptor.Label;

    public string Help => Descriptor.Help ?? string.Empty;

    public IReadOnlyList<string> Choices => Descriptor.Choices ?? Array.Empty<string>();

    public PluginOptionType Type => Descriptor.Type;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOn))]
    [NotifyPropertyChangedFor(nameof(Problem))]
    private string _value;

    /// <summary>
    /// <see cref="PluginOptionType.Bool"/> as a switch. Every other type is in text, so there is no second copy
    /// of the <c>true</c>/<c>false</c> and no way for the two to disagree.
    /// </summary>
    public bool IsOn
    {
        // Anything that is not "true" or "false" (ignoring case and surrounding spaces) reads as
        // off, so a blank or odd stored value shows the switch off.
        get => bool.TryParse(Value, out var on) && on;
        set => Value = value ? "true" : "false";
    }

    /// <summary>
    /// What is wrong in a way a dialog can show, or <c>null</c>. A problem stops the save: writing an amount the
    /// service cannot read is not something to do silently.
    /// </summary>
    public string? Problem
    {
        get
        {
            return Type switch
            {
                PluginOptionType.Number when !decimal.TryParse(Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)
                    => $"{Label} must be a number.",
                PluginOptionType.Choice when !Choices.Contains(Value)
                    => $"Choose a value for {Label}.",
                _ => null,
            };
        }
    }

    /// <summary>
    /// The null check covers the constructor, where Value is set before the command exists.
    /// </summary>
    partial void OnValueChanged(string value) => OpenFolderCommand?.NotifyCanExecuteChanged();
}
