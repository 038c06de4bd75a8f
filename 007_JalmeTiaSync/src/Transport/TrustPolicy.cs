namespace JalmeTia.Sync.Transport;

/// <summary>
/// Decides whether a remote host's public key belongs to this company; the network layer only
/// asks the question.
/// </summary>
public delegate PeerVerdict TrustPolicy(string publicKey);
