namespace JalmeTia.Core.Store;

/// <summary>
/// How one measurement on a sale line is shown at that company.
/// </summary>
public sealed record LineFieldRule(bool Shown, bool Required)
{
	/// <summary>Whether the line has this blank at all — required implies shown.</summary>
	public bool IsShown => Shown || Required;
}
