namespace JalmeTia.Sync.Protocol;

/// <summary>What the peer did with a <see cref="PushBody">push</see>.</summary>
/// <remarks>
/// Two counts, because they answer different questions. <see cref="Applied"/> is what changed
/// <em>a record</em> here; <see cref="AlreadyHad"/> is what was already in the record, whether it
/// was applied now or was found to have been already.
/// </remarks>
/// <param name="Applied">Entries the peer changed something for with this push.</param>
/// <param name="AlreadyHad">Entries the peer already had, however it had come by them.</param>
public sealed record PushReply(int Applied, int AlreadyHad);
