namespace JalmeTia.App.Infrastructure;

using System.IO;

/// <summary>A register key that did not open, with its words and whether they were already said.</summary>
internal sealed class RegisterKeyNotOpenedException(string words, bool said) : IOException(words)
{
    /// <summary>
    /// True when the words have already been shown, so a handler can tell whether it still needs to
    /// show them.
    /// </summary>
    public bool Said { get; } = said;
}
