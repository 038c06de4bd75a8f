namespace JalmeTia.Core.Reporting;

/// <summary>One line of the reconciliation an operator reads (Part CIX):
/// a label, its figure, and how a screen reader should say both.</summary>
/// <param name="Label">the row it names: 'Float', 'Expected at count', ...</param>
/// <param name="Value">the figure, already formatted; empty where there is
/// none to give. It is a figure to read, and so is accent-free</param>
/// <param name="Note">the rest of the line: how the figure was reached, or
/// what about it was unknown, already in prose</param>
public sealed record DrawerRow(string Label, string Value, string Note, DrawerTone Tone = DrawerTone.Plain);
