namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// One doorway on the setup choice screen: its key, its label, the sentence that explains it, and
/// the choice it leads to. A null choice means the option closes the dialog without choosing.
/// </summary>
public sealed record SetupOption(string Key, string Label, string Means, SetupChoice? Choice, bool SetApart = false);
