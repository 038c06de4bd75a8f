namespace JalmeTia.ViewModels.Appearance;

/// <summary>The system colours a high contrast window hands over.</summary>
public sealed record SystemColorSet(Rgb Window, Rgb WindowText, Rgb Highlight, Rgb HighlightText, Rgb GrayText);
