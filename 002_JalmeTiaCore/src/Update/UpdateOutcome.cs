namespace JalmeTia.Core.Update;

/// <summary>How the last update run ended, as the helper wrote it and the register reads it back.</summary>
/// <param name="Request">The id of the request it answers; empty when none could be read.</param>
/// <param name="State"><see cref="UpdateOutcomes.Started"/>, <see cref="UpdateOutcomes.Refused"/> or <see cref="UpdateOutcomes.Installed"/>.</param>
/// <param name="Version">The version the request was for, when one was read.</param>
/// <param name="Detail">Why it was refused, or the warning a started install carries.</param>
/// <param name="At">When, as <see cref="UpdateOutcomes.Stamp"/> writes it.</param>
/// <param name="ProcessId">The installer's process id; 0 when none was started.</param>
/// <param name="Installer">The installer's file name in the staging folder; empty when none was started.</param>
public sealed record UpdateOutcome(string Request, string State, string Version, string Detail,
    string At, int ProcessId, string Installer);
