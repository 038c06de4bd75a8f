using JalmeTia.Core.Sync;

namespace JalmeTia.Sync.Transport;

/// <summary>What a trust policy says of the key at the other end of a connection: which list it is on,
/// the register number it is listed under, and the code it shows.</summary>
/// <param name="Standing">Which list the key is on.</param>
/// <param name="Station">The register number the key is listed under; 0 when it is on no list.</param>
/// <param name="PublicKey">The key the other end proved it holds.</param>
/// <param name="PairingCode">The code the key shows, for an admin to type.</param>
public sealed record PeerVerdict(PeerStanding Standing, int Station, string PublicKey, string PairingCode)
{
    /// <summary>Why the key is refused; null unless it is.</summary>
    public string? Why { get; init; }

    /// <summary>The kind of refusal, when it is one the other end can act on.</summary>
    public PeerRefusalReason? Reason { get; init; }

    /// <summary>Whether a refused key is still let through the handshake, so that it can be told why.</summary>
    public bool Tell { get; init; }

    /// <summary>A refusal of <paramref name="publicKey"/>, for <paramref name="why"/>.</summary>
    /// <param name="tell">Whether the connection is still made, so the other end hears the refusal;
    /// otherwise the handshake fails.</param>
    public static PeerVerdict Refuse(string publicKey, string why, bool tell)
        => new(PeerStanding.Refused, 0, publicKey, string.Empty) { Why = why, Tell = tell };
}
