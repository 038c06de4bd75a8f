// The wire format — how a message is written down on a line, in JSON with the same
// JsonSerializerDefaults.Web settings the file interchange uses: camelCase names, so the envelope
// reads `{ "version": ..., "type": ..., "body": { "outboxId": ... } }` exactly, and
// a body of a type this peer does not know travels and is kept, because its element is not read
// any further than the envelope is.
//
// One message per line. A body is never written pretty-printed, so the bytes between two line
// feeds are the message and the framing has nothing to escape.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using JalmeTia.Core.Sync;
using JalmeTia.Data.Sqlite;

namespace JalmeTia.Sync.Protocol;

/// <summary>Writing messages down, and reading them back into an <see cref="Envelope">envelope</see>.</summary>
public static class Wire
{
    /// <summary>The options every message is written and read with.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };

    /// <summary>An envelope carrying a typed body.</summary>
    public static Envelope Message<T>(long id, string type, HeartbeatInfo? heartbeat, T body)
        => new(id, type, heartbeat, JsonSerializer.SerializeToElement(body, Options), null);

    /// <summary>An envelope with no body (<c>drainRequest</c>): its body is absent on the wire.</summary>
    public static Envelope Empty(long id, string type, HeartbeatInfo? heartbeat) => new(id, type, heartbeat, null, null);

    /// <summary>An envelope refusing another message, for a reason that is not a name we know how to ask about.</summary>
    public static Envelope Refusal(long id, string type, HeartbeatInfo? heartbeat, string why) => new(id, type, heartbeat, null, why);

    /// <summary>An envelope refusing another message, with the reason a device is prepared to act on.</summary>
    public static Envelope Refusal(long id, string type, HeartbeatInfo? heartbeat, string why, PeerRefusalReason? reason, LogEntry? proof)
        => new(id, type, heartbeat, null, why) { Reason = reason, Proof = proof };

    /// <summary>One message as its bytes, with no line feed.</summary>
    public static byte[] Encode(Envelope envelope) => JsonSerializer.SerializeToUtf8Bytes(envelope, Options);

    /// <summary>
    /// One message read back into an <see cref="Envelope"/> — we do not yet know its type, so its
    /// body is left as an element until the type is read and a concrete body type applied.
    /// </summary>
    /// <exception cref="ProtocolException">The line is not a whole message.</exception>
    public static Envelope Decode(ReadOnlySpan<byte> bytes)
    {
        // Declared outside the try so the parsed envelope outlives the catch that turns JSON
        // errors into protocol errors.
        Envelope envelope;
        try
        {
            // A JSON null literal deserializes to null rather than throwing, so it is caught here
            // as an empty message.
            envelope = JsonSerializer.Deserialize<Envelope>(bytes, Options) ?? throw new ProtocolException("An empty message.");
        }
        catch (JsonException e)
        {
            // The serializer's own wording is kept in the message and the exception kept as inner,
            // so the failing position can still be read.
            throw new ProtocolException("A message could not be read: " + e.Message, e);
        }

        // Reading succeeds even when required members are absent, so whole-ness is checked
        // separately after the parse.
        string? missing = JsonShape.Missing(envelope, Options);
        // A null from the shape check means nothing is missing; anything else names what is, and
        // the connection is refused.
        return missing is null ? envelope : throw new ProtocolException("A message is not whole: " + missing + ".");
    }

    /// <summary>A fresh nonce: sixteen random bytes, printed as lower-case hex.</summary>
    public static string Nonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>The octets of a text field, as the HMAC covers them.</summary>
    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
}
