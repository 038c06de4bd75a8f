/*
 * Describes one plugin setting: its key, label, value type, default and optional choices, where
 * Secret-typed settings count as secrets.
 */
namespace JalmeTia.Core.Plugins;

public sealed record PluginOptionDescriptor(string Key, string Label, PluginOptionType Type, string DefaultValue,
    IReadOnlyList<string>? Choices = null, string? Help = null)
{
    public bool IsSecret => Type == PluginOptionType.Secret;

    public bool DeveloperOnly { get; init; }

    public string EnterAgainMessage => $"{Label} needs to be entered again on this register";
}
