namespace JalmeTia.Core.Security;

/// <summary>
/// One record a carried change carries forward, with the place in the log its own entry held: the
/// record travels with its own proof, and is judged on it.
/// </summary>
public sealed record CarriedSource(long Lamport, int Station, long Seq, RegisterRecord Record);
