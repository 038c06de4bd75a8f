// The body of `push`: the entries being copied in. The peer answers `ok` with a `PushReply`
// or says why it will not take them.

using JalmeTia.Data.Sqlite;

namespace JalmeTia.Sync.Protocol;

/// <summary>The outbox entries that are being copied to the peer.</summary>
/// <remarks>
/// The same shape as the file interchange: each entry's receiving table, its columns in order, and
/// the rows themselves, with dates and times as text and blobs as base64 strings. Entries arrive
/// wrapped in <c>ChangeGuard.Copying</c> on the receiving side, and the origin column then keeps
/// them from capturing as local work.
/// </remarks>
/// <param name="Entries">The outbox records, in id order.</param>
public sealed record PushBody(List<LogEntry> Entries);
