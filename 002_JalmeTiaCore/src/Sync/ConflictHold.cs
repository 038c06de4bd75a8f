namespace JalmeTia.Core.Sync;

/// <summary>What was put on hold for a person to decide.</summary>
public sealed record ConflictHold(HoldKind Kind, string Id);
