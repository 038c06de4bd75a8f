using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// One line of the sync page about whose tills this one has heard from — what ShopCoverage.Lines says
/// of them, together with whether that line is a warning.
/// </summary>
public sealed record CoverageNote(string Text, bool Warning)
{
    /// <summary>The line for the sync page: the coverage's lines joined, a warning when it is incomplete.</summary>
    public static CoverageNote From(ShopCoverage coverage)
    {
        ArgumentNullException.ThrowIfNull(coverage);
        // Lines are joined with single spaces into one line, and the warning flag follows
        // Incomplete alone, not the text.
        return new(string.Join(" ", coverage.Lines()), coverage.Incomplete);
    }

    /// <summary>No line at all: empty, and no warning.</summary>
    public static CoverageNote None { get; } = new(string.Empty, Warning: false);

    /// <summary>The sign in front of the line — bare text with the flag in it.</summary>
    public string Symbol => Warning ? "! " : string.Empty;

    /// <summary>What a screen reader hears: the words, with the warning part of them.</summary>
    public string AccessibleName => Warning ? $"Warning: {Text}" : Text;
}
