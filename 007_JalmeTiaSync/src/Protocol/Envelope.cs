using System.Text.Json;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Sqlite;

namespace JalmeTia.Sync.Protocol;

// One message exchanged with a peer. Every message carries an Id, a Type and the sender's
// Heartbeat; only the Body differs, and its shape depends on the Type.
public sealed record Envelope(
    long Id,
    string Type,
    HeartbeatInfo Heartbeat,
    JsonElement? Body = null,
    string? Error = null)
{
    // Why it was refused. Kept apart from Error so a peer acts on this classification instead
    // of parsing Error: the wording changes, the enumerator does not.
    public PeerRefusalReason? Reason { get; init; }

    public LogEntry? Proof { get; init; }

    // The sender's signed licence rows and its handover flag. See LicenceBody.
    public LicenceBody Licence { get; init; }

    // A body that could not be read back, or one that lacks a field every reader needs, is
    // refused here instead of being handed on to be acted on.
    public T BodyAs<T>()
    {
        // A null Body and an absent body are refused alike, so callers of BodyAs never see a null
        // to check.
        if (Body is not { } body)
        {
            throw new ProtocolException($"A {Type} message carried no body.");
        }

        T? read;
        try
        {
            read = JsonSerializer.Deserialize<T>(body, Wire.Options);
        }
        catch (JsonException error)
        {
            // The JsonException is kept as the inner exception, while the message gains the Type
            // so the log shows which kind of message failed.
            throw new ProtocolException($"A {Type} message's body could not be read: {error.Message}", error);
        }

        // Deserialize returns null for a JSON null body, which would otherwise reach the caller as
        // a default T.
        if (read is null)
        {
            throw new ProtocolException($"A {Type} message's body was empty.");
        }

        // A body can parse yet leave out a field every reader needs; JsonShape.Missing names the
        // first such field so the refusal says which one.
        if (JsonShape.Missing(read, Wire.Options) is { } missing)
        {
            throw new ProtocolException($"A {Type} message's body is not whole: {missing}.");
        }

        return read;
    }
}

public sealed record HeartbeatInfo(int Station, bool ClaimsMain, long Term, DateTimeOffset Clock, string Version);

public sealed record EntriesBody(
    Dictionary<int, long> HighWater,
    int Limit,
    int Generation);
