namespace JalmeTia.Core.Security;

/// <summary>Operators whose PIN records clash with one another.</summary>
public sealed record PinClash(IReadOnlyList<string> UserIds, IReadOnlyList<string> PinMarks);

/// <summary>An operator whose PIN record could not be read at all (damage, not a clash).</summary>
public sealed record DamagedPin(string UserId, string PinMark);
