using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Sync;

namespace JalmeTia.Core.Backup;

/// <summary>
/// A backup, readable by anyone and openable by nobody without the key: the
/// snapshot, compressed and sealed under a fresh file key.
///
/// <h3>The file</h3>
/// <list type="bullet">
/// <item>1 <b>Magic + length</b>. "GTMMBAK1\n", then the header's length
/// (big-endian uint32). A file without the magic is refused outright, before
/// a byte of it is believed.</item>
/// <item>2 <b>The header</b>: JSON (<see cref="Header"/>). The manifest - what
/// is in the file and proof of it - and the file key, wrapped
/// (<see cref="BackupKeys.Wrap"/>) under the company data key.</item>
/// <item>3 <b>The chunks</b>, in order, one per 1 MiB of the compressed
/// snapshot: a big-endian uint32 length, the ciphertext, and its 16-byte GCM
/// tag. Nonce: 8 bytes of fresh randomness, then the chunk's index.
/// Associated data for each chunk: a hash of the magic, the header's length
/// and the header bytes, then the chunk's index - so a lying header is refused
/// like one that will not parse, and a chunk lifted out of another place or
/// another backup fails. The header's byte count lets the reader stop at the
/// backup's true end: nothing may follow the last chunk.</item>
/// </list>
///
/// GCM verifies a whole chunk before it hands out one byte of it, so the
/// decryption shadow file is never a half-checked copy.
/// </summary>
public static class EncryptedBackup
{
    /// <summary>The backup's file extension. New writes use it; reads do not
    /// require it, because the magic is the identity.</summary>
    public const string Extension = ".gtbak";

    /// <summary>The plaintext size of a chunk. [4194304] is the most the
    /// header may claim (<see cref="Decrypt"/>).</summary>
    public const int ChunkBytes = 1024 * 1024;

    private const int TagBytes = 16;
    private const int NoncePrefixBytes = 8;
    private const int MaxHeaderBytes = 1024 * 1024;

    public static ReadOnlySpan<byte> Magic => "GTMMBAK1\n"u8;

    /// <summary>Wraps [snapshot] - a plain backup file, already written - into
    /// [output], sealed under [dataKey]. [output] must not exist. Returns the
    /// manifest written into [output]: what [info] describes.</summary>
    public static BackupManifest Encrypt(string snapshot, string output,
        ReadOnlySpan<byte> dataKey, BackupInfo info, string programVersion)
    {
        // A snapshot that does not exist fails at the FileInfo length read below, before any
        // output is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(output);
        ArgumentNullException.ThrowIfNull(info);
        // This check is a quick refusal only. The FileMode.CreateNew further down is what actually
        // guarantees that an existing file is never truncated.
        if (File.Exists(output))
            throw new IOException($"{output} already exists; a backup never overwrites a file.");

        // The manifest records the uncompressed length. Decrypt compares the restored file against
        // that length, not against the compressed size.
        var plainLength = new FileInfo(snapshot).Length;
        var manifest = BackupManifest.For(info, BackupKeys.KeyId(dataKey),
            plainLength, programVersion);

        // Compress to a shadow file first: the encryption needs to know how
        // many bytes there are before it can write its header, and the header
        // is authenticated as associated data by every chunk.
        var compressed = output + ".compressing";
        try
        {
            // The using block must close the BrotliStream before the file length is measured.
            // Otherwise its final bytes are still buffered and the chunk count comes out short.
            using (var source = File.OpenRead(snapshot))
            using (var target = File.Create(compressed))
            using (var brotli = new BrotliStream(target, CompressionLevel.Optimal))
                source.CopyTo(brotli);

            var compressedLength = new FileInfo(compressed).Length;
            // This is ceiling division. For example, 2,500,000 compressed bytes give (2,500,000 +
            // 1,048,575) / 1,048,576 = 3 chunks: two full ones and one of 402,848 bytes. An empty
            // compressed file gives 0 chunks.
            var chunkCount = (int)((compressedLength + ChunkBytes - 1) / ChunkBytes);

            // One fresh file key and one nonce prefix per backup. Nonces only need to be unique
            // under a single key, and the chunk index makes them so.
            var fileKey = BackupKeys.NewFileKey();
            var noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixBytes);
            var created = false;
            try
            {
                var header = new Header(
                    Format: 1,
                    Manifest: manifest,
                    WrappedKey: BackupKeys.Wrap(dataKey, fileKey),
                    NoncePrefix: Convert.ToBase64String(noncePrefix),
                    Compression: "brotli",
                    ChunkBytes: ChunkBytes,
                    ChunkCount: chunkCount,
                    CompressedLength: compressedLength);
                // These exact bytes are written to the file and hashed into every chunk's
                // associated data. Re-serializing the header later would not reproduce them
                // reliably, so the reader keeps the raw bytes instead.
                var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, HeaderJson);

                // CreateNew makes a file that appeared after the earlier check an error rather
                // than something to overwrite.
                using var target = new FileStream(output, FileMode.CreateNew,
                    FileAccess.Write);
                created = true;
                var lengthField = new byte[4];
                // headerBytes.Length is not checked against MaxHeaderBytes here. A header larger
                // than 1 MiB would be written but refused by every reader.
                BinaryPrimitives.WriteUInt32BigEndian(lengthField, (uint)headerBytes.Length);
                target.Write(Magic);
                target.Write(lengthField);
                target.Write(headerBytes);

                // The hash covers the magic, the length field and the header. Altering any of them
                // makes every chunk's tag fail.
                var prefix = AssociatedPrefix(headerBytes);
                using var source = File.OpenRead(compressed);
                using var gcm = new AesGcm(fileKey, TagBytes);
                var plain = new byte[ChunkBytes];
                var cipher = new byte[ChunkBytes];
                var tag = new byte[TagBytes];
                for (var index = 0; index < chunkCount; index++)
                {
                    // ReadAtLeast fills the whole buffer unless the stream ends, so every chunk
                    // except the last is exactly ChunkBytes. A short read midway would silently
                    // shift the chunk boundaries.
                    var count = source.ReadAtLeast(plain, ChunkBytes, throwOnEndOfStream: false);
                    // The file shrank between being measured and being read. Without this check,
                    // an empty chunk would be sealed and the reader would refuse it as impossible.
                    if (count == 0)
                        throw new IOException("The compressed snapshot was shorter than measured.");
                    gcm.Encrypt(Nonce(noncePrefix, index), plain.AsSpan(0, count),
                        cipher.AsSpan(0, count), tag, Associated(prefix, index));
                    // The length field is reused: it held the header length above and now holds
                    // this chunk's length.
                    BinaryPrimitives.WriteUInt32BigEndian(lengthField, (uint)count);
                    target.Write(lengthField);
                    target.Write(cipher, 0, count);
                    target.Write(tag);
                }
                // Only the plaintext buffer is cleared. The ciphertext buffer holds nothing
                // secret.
                CryptographicOperations.ZeroMemory(plain);
            }
            catch
            {
                // A partly written backup that this call created is removed, so it never
                // stands at the output path.
                if (created)
                    File.Delete(output);
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(fileKey);
            }
        }
        finally
        {
            // The compressed shadow is plaintext under no key. It is removed whether encryption
            // succeeded or failed.
            File.Delete(compressed);
        }

        return manifest;
    }

    /// <summary>The header of the encrypted backup at [path], without
    /// decrypting a chunk: what [Decrypt] will say it is. Null when the file
    /// is not an encrypted backup at all, or its header cannot be read - so a
    /// folder listing can tell a sealed backup from a plain one without the key
    /// or a stray file's error.</summary>
    public static Header? ReadHeader(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
            return null;
        try
        {
            using var file = File.OpenRead(path);
            // The stream overload reads only the magic, the length and the header, and never a
            // chunk.
            return ReadHeader(file, out _);
        }
        catch (Exception exception) when (exception is IOException
            or BackupTamperedException or JsonException)
        {
            // A header that is cut short or malformed is "not an encrypted
            // backup" here, not an error; the chunks are never read here.
            return null;
        }
    }

    /// <summary>Opens the encrypted backup at [path] into [output] - the plain
    /// file it was made from. [output] must not exist; it is only ever left
    /// whole: the whole file is verified chunk by chunk, only then
    /// decompressed, and checked against its manifest once more afterwards. A
    /// false <paramref name="dataKey"/>, a substituted file, and a chopped one
    /// are all <see cref="BackupTamperedException"/>; [output], nothing.
    /// Returns the verified manifest.</summary>
    public static BackupManifest Decrypt(string path, string output, ReadOnlySpan<byte> dataKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(output);
        if (File.Exists(output))
            throw new IOException($"{output} already exists; a restore never overwrites a file.");

        // Decrypted but still compressed bytes go to this shadow file. The final output appears
        // only after every chunk has verified.
        var decompressed = output + ".decrypting";
        try
        {
            using (var file = File.OpenRead(path))
            {
                var header = ReadHeader(file, out var headerBytes)
                    ?? throw new BackupTamperedException("This is not an encrypted backup file.");

                // Comparing key ids first gives a clear message for the wrong key, instead of the
                // generic unwrap failure that follows.
                if (!string.Equals(header.Manifest.KeyId, BackupKeys.KeyId(dataKey), StringComparison.Ordinal))
                    throw new BackupTamperedException(
                        $"This backup was made under another company data key (id {header.Manifest.KeyId}); " +
                        "this key cannot open it.");
                var fileKey = BackupKeys.Unwrap(dataKey, header.WrappedKey)
                    ?? throw new BackupTamperedException(
                        "The backup's file key would not open under this company data key: " +
                        "the file was altered, or the key is not the one it was made under.");
                try
                {
                    var noncePrefix = Convert.FromBase64String(header.NoncePrefix);
                    // The nonce prefix must be exactly 8 bytes for the 12-byte nonce. The
                    // ChunkBytes cap of 4 MiB bounds the two buffers allocated from it. A negative
                    // chunk count would skip the loop.
                    if (noncePrefix.Length != NoncePrefixBytes
                        || header.ChunkBytes is <= 0 or > 4 * 1024 * 1024
                        || header.ChunkCount < 0)
                        throw new BackupTamperedException("The backup's header is malformed.");

                    var prefix = AssociatedPrefix(headerBytes);
                    using (var target = File.Create(decompressed))
                    using (var gcm = new AesGcm(fileKey, TagBytes))
                    {
                        var cipher = new byte[header.ChunkBytes];
                        var plain = new byte[header.ChunkBytes];
                        var tag = new byte[TagBytes];
                        var lengthField = new byte[4];
                        // This total is summed over verified chunks only. It is compared with
                        // CompressedLength so that whole chunks dropped from the end, together
                        // with a lower ChunkCount, are still caught. The header is authenticated,
                        // so the two cannot disagree unnoticed.
                        long consumed = 0;
                        for (var index = 0; index < header.ChunkCount; index++)
                        {
                            ReadExactly(file, lengthField, "a chunk's length");
                            var count = BinaryPrimitives.ReadUInt32BigEndian(lengthField);
                            // A zero length is refused as well. The writer never emits an empty
                            // chunk.
                            if (count == 0 || count > (uint)header.ChunkBytes)
                                throw new BackupTamperedException(
                                    "A chunk of the backup has an impossible length.");
                            ReadExactly(file, cipher.AsSpan(0, (int)count), "a chunk");
                            ReadExactly(file, tag, "a chunk's tag");
                            try
                            {
                                // GCM decrypts into a span it then clears when the
                                // tag does not check out: the bytes written below
                                // are already known good.
                                gcm.Decrypt(Nonce(noncePrefix, index), cipher.AsSpan(0, (int)count),
                                    tag, plain.AsSpan(0, (int)count), Associated(prefix, index));
                            }
                            catch (CryptographicException)
                            {
                                throw new BackupTamperedException(
                                    $"The backup was altered (chunk {index + 1} of {header.ChunkCount} " +
                                    "does not check out).");
                            }
                            target.Write(plain, 0, (int)count);
                            // The cast to uint is safe because count has already been bounded by
                            // ChunkBytes, which is at most 4 MiB.
                            consumed += count;
                        }
                        CryptographicOperations.ZeroMemory(plain);

                        // Anything appended after the last chunk is refused, not ignored.
                        if (file.ReadByte() != -1)
                            throw new BackupTamperedException("The backup has data after its last chunk.");
                        if (consumed != header.CompressedLength)
                            throw new BackupTamperedException(
                                "The backup's length is not what its header says.");
                    }

                    // Decompression starts only after every chunk and the total length have been
                    // proven.
                    using (var source = File.OpenRead(decompressed))
                    using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                    using (var brotli = new BrotliStream(source, CompressionMode.Decompress))
                    {
                        try
                        {
                            brotli.CopyTo(target);
                        }
                        catch (InvalidDataException exception)
                        {
                            throw new BackupTamperedException(
                                "The backup would not decompress: " + exception.Message);
                        }
                    }

                    // Last proof: the restored file is what the manifest names.
                    using (var restored = File.OpenRead(output))
                    {
                        var id = Convert.ToHexStringLower(
                            SHA256.HashData(restored));
                        // The manifest id is the SHA-256 of the original snapshot, the same value
                        // HashFile produces. Both the id and the length must match.
                        if (!string.Equals(id, header.Manifest.Id, StringComparison.Ordinal)
                            || new FileInfo(output).Length != header.Manifest.SnapshotLength)
                            throw new BackupTamperedException(
                                "The restored snapshot is not the one the backup names.");
                    }
                    return header.Manifest;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(fileKey);
                }
            }
        }
        catch
        {
            // Any failure removes a partly written output, so a caller never finds a half restore.
            // The exception is rethrown unchanged.
            if (File.Exists(output))
                File.Delete(output);
            throw;
        }
        finally
        {
            // The shadow file is removed on both success and failure.
            if (File.Exists(decompressed))
                File.Delete(decompressed);
        }
    }

    // The header is capped at [MaxHeaderBytes], so a length field cannot make
    // a reader grow a buffer toward 2 GiB before anything about the header
    // itself is proved.

    /// <summary>The header of the encrypted backup that [start] begins, without
    /// touching a byte after it: null (and [needed] the bytes that would settle
    /// it: the magic, the length, then the header) while [start] is too short
    /// to say; null too when [start] does not begin an encrypted backup.</summary>
    public static Header? ReadHeader(byte[] start, out int needed)
    {
        ArgumentNullException.ThrowIfNull(start);
        needed = 0;
        // The first check needs the magic plus 4 bytes, which is 13 bytes, before the length can
        // be read at all.
        if (start.Length >= Magic.Length + 4
            && start[..Magic.Length].SequenceEqual(Magic))
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(start.AsSpan(Magic.Length, 4));
            // Only a plausible length asks for more bytes. An out-of-range length falls through,
            // the parse below refuses it, and the result is null.
            if (length is > 0 and <= MaxHeaderBytes
                && start.Length < Magic.Length + 4 + length)
            {
                // For example, a 300-byte header needs 9 + 4 + 300 = 313 bytes in all.
                needed = Magic.Length + 4 + (int)length;
                return null;
            }
        }
        try
        {
            using var head = new MemoryStream(start, writable: false);
            return ReadHeader(head, out _);
        }
        catch (Exception exception) when (exception is IOException
            or BackupTamperedException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The header that [file] begins with - magic, length, and the
    /// header itself (returned in [headerBytes]: it is the chunks'
    /// associated data too, never parsed twice) - leaving [file] positioned
    /// at the first chunk. Throws <see cref="BackupTamperedException"/> on a
    /// header that is not one this reader understands; null when [file] is
    /// not an encrypted backup at all.</summary>
    private static Header? ReadHeader(Stream file, out byte[] headerBytes)
    {
        // On every early return the out value is an empty array rather than null.
        headerBytes = [];
        var magic = new byte[Magic.Length];
        // A short file or a wrong magic means "not a backup" and returns null. Only a file that
        // does carry the magic earns an exception.
        if (file.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false) != magic.Length
            || !magic.SequenceEqual(Magic))
            return null;

        var lengthField = new byte[4];
        ReadExactly(file, lengthField, "the header's length");
        var length = BinaryPrimitives.ReadUInt32BigEndian(lengthField);
        // A length of 0 is refused, as is anything over MaxHeaderBytes. This happens before the
        // buffer is allocated.
        if (length == 0 || length > MaxHeaderBytes)
            throw new BackupTamperedException("The backup's header has an impossible length.");
        headerBytes = new byte[length];
        ReadExactly(file, headerBytes, "the header");

        var header = JsonSerializer.Deserialize<Header>(headerBytes, HeaderJson);
        // Manifest.Id must be 64 characters, the lowercase hex of a SHA-256. The remaining null
        // checks keep later code from dereferencing absent fields.
        if (header is not { Format: 1, Manifest.Id.Length: 64, Manifest.Point: not null,
            Manifest.KeyId: not null, WrappedKey: not null, NoncePrefix: not null,
            Compression: "brotli" })
            throw new BackupTamperedException("The backup's header is not one this program understands.");
        return header;
    }

    /// <summary>Fills [into] from [stream], or says what is missing, so a
    /// backup cut off mid-transfer says what it is.</summary>
    private static void ReadExactly(Stream stream, Span<byte> into, string what)
    {
        // ReadAtLeast with throwOnEndOfStream false returns a short count at end of stream. That
        // short count becomes a tamper error here instead of an EndOfStreamException.
        if (stream.ReadAtLeast(into, into.Length, throwOnEndOfStream: false) != into.Length)
            throw new BackupTamperedException($"The backup is cut short ({what} is missing).");
    }

    /// <summary>What every chunk's associated data begins with: the SHA-256 of
    /// the magic, the header's length, and the header itself.</summary>
    private static byte[] AssociatedPrefix(byte[] headerBytes)
    {
        var lengthField = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(lengthField, (uint)headerBytes.Length);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Magic);
        hash.AppendData(lengthField);
        hash.AppendData(headerBytes);
        return hash.GetHashAndReset();
    }

    private static byte[] Associated(byte[] prefix, int index)
    {
        // The result is 32 hash bytes plus a 4-byte big-endian index, 36 bytes in all. Moving a
        // chunk to another position changes this value and fails its tag.
        var result = new byte[prefix.Length + 4];
        prefix.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(prefix.Length), (uint)index);
        return result;
    }

    /// <summary>Twelve bytes: eight random, then the four-byte big-endian
    /// chunk index (so no two chunks of one file share a nonce).</summary>
    private static byte[] Nonce(byte[] prefix, int index)
    {
        var result = new byte[12];
        prefix.CopyTo(result, 0);
        // The index must stay below 2^32 to keep nonces unique. Since int is non-negative here,
        // any reachable chunk count satisfies that.
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(NoncePrefixBytes), (uint)index);
        return result;
    }

    /// <summary>The file name a backup is given: register, UTC time taken,
    /// and the first twelve characters of the backup's id.</summary>
    public static string FileName(BackupInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        return string.Create(CultureInfo.InvariantCulture,
            $"register{info.Register}-{info.TakenAt.ToUniversalTime():yyyyMMdd-HHmmss}-{info.Id[..12]}{Extension}");
    }

    /// <summary>The SHA-256 of a file's bytes, as the backup manifest keeps it.</summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>The manifest as a header value: base64 of its JSON with the
    /// web defaults (camelCase, not indented), so it travels as plain
    /// ASCII.</summary>
    public static string ManifestHeaderValue(BackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // This uses fresh web options rather than HeaderJson, so enums here follow the web
        // defaults, not names.
        return Convert.ToBase64String(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
    }

    /// <summary>The JSON of the file's header: the web defaults (camelCase),
    /// with enums as their names, not numbers. One instance, so its metadata
    /// cache is reused.</summary>
    private static readonly JsonSerializerOptions HeaderJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A backup file's header. <see cref="WrappedKey"/> is the file
    /// key, sealed under the data key; <see cref="NoncePrefix"/> begins every
    /// chunk's nonce.</summary>
    public sealed record Header(
        int Format,
        BackupManifest Manifest,
        string WrappedKey,
        string NoncePrefix,
        string Compression,
        int ChunkBytes,
        int ChunkCount,
        long CompressedLength);
}
