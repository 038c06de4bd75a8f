using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// An entry in the company's shared log — one change that every register that
/// shares a company number must take, a sale sold on this register and a name
/// changed on that one alike.
/// </summary>
/// <remarks>
/// Entries are only ever added, never changed, and <see cref="Hash"/>
/// covers everything they say — including the register that made them — so
/// damage to an entry once written can be detected.
/// </remarks>
public sealed record LogEntry(
    Guid Id,
    int Station,
    long Seq,
    long Lamport,
    DateTimeOffset RecordedAt,
    string Kind,
    int Schema,
    string Payload,
    string Hash,
    int Generation = 1)
{
    /// <summary>A new entry with its hash: <paramref name="generation"/> stays 1 for an ordinary one; an entry written under a changed master key names that changing's generation.</summary>
    public static LogEntry Create(
        Guid id,
        int station,
        long seq,
        long lamport,
        DateTimeOffset recordedAt,
        string kind,
        int schema,
        string payload,
        int generation = 1)
        => new(id, station, seq, lamport, recordedAt, kind, schema, payload,
            ComputeHash(id, station, seq, lamport, recordedAt, kind, schema, payload, generation), generation);

    /// <summary>
    /// The register's signature over <see cref="Hash"/>. Empty until
    /// <see cref="SignedBy(IRegisterSigner)"/> signs the entry;
    /// <see cref="SignedBy(RegisterIdentity)"/> checks it.
    /// </summary>
    public string Signature { get; init; } = string.Empty;

    /// <summary>The entry with its signature by <paramref name="signer"/> — whatever <see cref="Hash"/> says stays exactly as it was.</summary>
    public LogEntry SignedBy(IRegisterSigner signer)
    {
        ArgumentNullException.ThrowIfNull(signer);
        // Only the signature changes; the hash, and so everything it covers, stays as it was.
        return this with { Signature = RegisterSignatures.Sign(signer, "entry", Hash) };
    }

    /// <summary>Whether <see cref="Signature"/> is the signing that <see cref="Hash"/> calls for, by the key <paramref name="author"/> carries.</summary>
    /// <remarks>
    /// This is what separates an entry the register wrote from one edited since — the
    /// two are indistinguishable from the numbers alone.
    /// </remarks>
    public bool SignedBy(RegisterIdentity author)
        => RegisterSignatures.Verify(author, "entry", Hash, Signature);

    /// <summary>When the original register recorded this entry, for showing to a person.</summary>
    /// <remarks>
    /// In the round-trip format, so the offset it was recorded with is kept.
    /// </remarks>
    public string RecordedAtText => RecordedAt.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the hash still matches what the entry says — false means
    /// the entry has been altered since it was written.
    /// </summary>
    public bool HashIsValid => string.Equals(
        Hash, ComputeHash(Id, Station, Seq, Lamport, RecordedAt, Kind, Schema, Payload, Generation),
        StringComparison.Ordinal);

    /// <summary>
    /// The fingerprint of an entry's contents. Every part is length-prefixed
    /// before hashing, so no change to any field can collide in some other
    /// reading of the same bytes.
    /// </summary>
    public static string ComputeHash(
        Guid id, int station, long seq, long lamport, DateTimeOffset recordedAt,
        string kind, int schema, string payload, int generation = 1)
    {
        // Generation starts at 1; zero or below is refused rather than hashed like an ordinary
        // entry.
        ArgumentOutOfRangeException.ThrowIfLessThan(generation, 1);
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(payload);

        var text = new StringBuilder();
        void Add(string? part)
        {
            // Each part is written as length, colon, text and bar, so "ab"+"c" and "a"+"bc" give
            // different text; a null part counts as length 0.
            text.Append(part?.Length ?? 0).Append(':').Append(part).Append('|');
        }

        Add(id.ToString("D"));
        Add(station.ToString(CultureInfo.InvariantCulture));
        Add(seq.ToString(CultureInfo.InvariantCulture));
        Add(lamport.ToString(CultureInfo.InvariantCulture));
        // The round-trip form keeps the offset, so the same instant recorded at another offset
        // hashes differently.
        Add(recordedAt.ToString("o", CultureInfo.InvariantCulture));
        Add(kind);
        Add(schema.ToString(CultureInfo.InvariantCulture));
        Add(payload);
        // Generation 1 adds nothing, so an ordinary entry hashes exactly as it would without a
        // generation; only later generations add a "g" part.
        if (generation > 1)
        {
            Add("g" + generation.ToString(CultureInfo.InvariantCulture));
        }

        // SHA-256 over the UTF-8 text, written as 64 lowercase hex digits; HashIsValid compares
        // ordinally, so the case must stay lowercase.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
