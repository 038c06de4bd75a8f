namespace JalmeTia.Core.Store;

/// <summary>End-of-day close behaviour.</summary>
public sealed record DayCloseSettings(bool LockClosedDays = true)
{
	/// <summary>The usual settings: closed days are locked.</summary>
	public static DayCloseSettings Default { get; } = new();
}
