namespace JalmeTia.Core.Plugins;

/// <summary>The kinds of setting a plugin can ask for.</summary>
public enum PluginOptionType
{
    /// <summary>
    /// A Secret setting is stored sealed, and SecretState reports whether it can be read.
    /// </summary>
    Text,
    Number,
    Toggle,
    Choice,
    Folder,
    Secret
}

/// <summary>Whether a plugin's secret setting is stored.</summary>
public enum SecretState
{
    /// <summary>
    /// Unreadable means a value is stored but cannot be opened on this seat.
    /// </summary>
    NotSet,
    Set,
    Unreadable
}
