namespace JalmeTia.Sync.Transport;

/// <summary>
/// Which list a peer is on. <c>Known</c> peers are company hardware. <c>Candidate</c> peers are
/// trusted enough to connect and copy from, but are not counted as part of the company — a computer
/// may hold a copy of the data without being a member of the company.
/// </summary>
public enum PeerStanding
{
    /// <summary>
    /// Refused is listed first, so it is the default value: an unset standing reads as refused,
    /// never as known.
    /// </summary>
    Refused,
    Known,
    Candidate,

    /// <summary>A key the policy that judged it trusts, without any list of the company's saying so.</summary>
    Trusted
}
