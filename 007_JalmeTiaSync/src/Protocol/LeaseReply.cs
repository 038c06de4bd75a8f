namespace JalmeTia.Sync.Protocol;

/// <summary>What the owner of the single write permission says when a device asks.</summary>
/// <remarks>
/// A lease is opaque to its holder: it is granted, or it is not, and no deadline is ever quoted to
/// anyone. <see cref="HeldBy"/> is present only when the station called is not the one holding.
/// <para/>
/// <see cref="HeldOn"/> is that station's own number: it is there so that an operator reading a
/// refusal can be told which terminal holds it.
/// <para/>
/// <see cref="HeldSince"/> is when the hold was taken, for someone asking whether the answer
/// is stuck. Absent from the short message of an older peer.
/// </remarks>
public sealed record LeaseReply(bool Granted, string? HeldBy = null, int? HeldOn = null, DateTimeOffset? HeldSince = null);
