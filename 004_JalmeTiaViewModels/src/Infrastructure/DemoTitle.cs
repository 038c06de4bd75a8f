namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// The mark shown at the start of the title bar of a register running in demo mode.
/// One word so the shell and the tests agree on what is said.
/// </summary>
public static class DemoTitle
{
    /// <summary>The word a cashier reads before anything else on the title bar.</summary>
    public const string Prefix = "DEMO - ";

    /// <summary>The given title with the mark in front, once; unchanged when not in demo mode.</summary>
    /// <param name="title">The basic title.</param>
    /// <param name="demo">True while in demo mode.</param>
    public static string For(string title, bool demo)
    {
        // A null title becomes the bare mark in demo mode, or empty otherwise.
        string value = title ?? string.Empty;
        // Ordinal, and only when not already there, so calling it again on its own result never
        // gives "DEMO - DEMO - ".
        return demo && !value.StartsWith(Prefix, StringComparison.Ordinal)
            ? Prefix + value
            : value;
    }
}
