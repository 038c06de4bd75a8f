namespace JalmeTia.Data.Site;

/// <summary>
/// What a register's newest event pass did to the rows it was handed: how many were sent,
/// refused, failed or are still waiting, and whether the pass was reconciled.
/// </summary>
public sealed record RegisterEventPass(
	int Sent,
	int Refused,
	int Failed,
	int StillWaiting,
	bool Reconciled);
