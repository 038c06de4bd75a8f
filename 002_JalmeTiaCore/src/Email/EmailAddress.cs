using JalmeTia.Core.Issues;

namespace JalmeTia.Core.Email;

/// <summary>What counts as an email address, and keeping addresses off a shared screen.</summary>
public static class EmailAddress
{
    /// <summary>True when <paramref name="text"/>, trimmed, is one address and nothing else.</summary>
    public static bool LooksRight(string? text)
    {
        string trimmed = (text ?? string.Empty).Trim();
        return IssueScrubber.EmailAddressPattern().Match(trimmed) is { Success: true } found
            && found.Index == 0 && found.Length == trimmed.Length;
    }

    /// <summary>The text with every address in it replaced by <see cref="IssueScrubber.AddressRemoved"/>.</summary>
    public static string Hide(string text) =>
        IssueScrubber.EmailAddressPattern().Replace(text, IssueScrubber.AddressRemoved);
}
