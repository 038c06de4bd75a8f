namespace JalmeTia.Core.Security;

/// <summary>What one attempt to join a shop during the screen came to - the screen draws it, the core decides it.</summary>
public sealed record PairingAttempt(PairingOutcome Outcome, string Message, AdmissionRequest Candidate = null);
