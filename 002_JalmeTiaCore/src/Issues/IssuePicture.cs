using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Issues;

/// <summary>A screenshot travelling with an issue report.</summary>
/// <remarks>
/// The bytes are sent as they are, under <c>Data</c>; type and size are worked out from them and
/// are not serialized.
/// </remarks>
public sealed record IssuePicture(byte[] Data)
{
    /// <summary>Sniffed from the bytes - never trusted from a file extension.</summary>
    [JsonIgnore]
    public string? Type => IssuePictures.Sniff(Data);

    /// <summary>Read from the header, with no library that could dirty the packaged app.</summary>
    [JsonIgnore]
    public (int Width, int Height)? Size => IssuePictures.Size(Data);
}

/// <summary>What the app lets in, and how it measures it.</summary>
/// <remarks>
/// The size, count and shape limits are deliberate policy this app keeps, so a picture that
/// would not be taken is refused here with a sentence.
/// </remarks>
public static class IssuePictures
{
    /// <summary>How many a report takes.</summary>
    public const int MaxCount = 3;
    /// <summary>What each may weigh.</summary>
    public const int MaxBytes = 5 * 1024 * 1024;
    /// <summary>How large a picture may be decoded, whatever it weighs - 25 megapixels is already a 100 MB bitmap.</summary>
    public const long MaxPixels = 25_000_000;
    /// <summary>How wide and how tall any one picture may be, by itself.</summary>
    public const int MaxSide = 12000;
    /// <summary>The line every page that handles issues uses to ask with a picture.</summary>
    public const string Reminder = "Check the pictures show no card numbers or customer details - they are sent to Harbourline as they are.";

    /// <summary>What a picture's bytes say they are, or null for anything but PNG and JPEG - shared by every place in the app that opens one.</summary>
    public static string? Sniff(ReadOnlySpan<byte> b) => b is [137, 80, 78, 71, 13, 10, 26, 10, ..]
        ? "image/png"
        : b is [0xFF, 0xD8, 0xFF, ..] ? "image/jpeg" : null;

    /// <summary>Width and height from the header alone - no image library.</summary>
    /// <remarks>
    /// Every byte a length is read from is checked first and the scan is bounded by the buffer,
    /// so a file that says something silly gives null instead of throwing.
    /// </remarks>
    public static (int Width, int Height)? Size(ReadOnlySpan<byte> b)
    {
        switch (Sniff(b))
        {
            case "image/png":
                // PNG keeps IHDR first, right after the 8-byte signature and its 4-byte length, so
                // width sits at byte 16 and height at byte 20; under 24 bytes there is nothing to
                // read.
                if (b.Length < 24 || !b.Slice(12, 4).SequenceEqual("IHDR"u8)) return null;
                // The header stores unsigned 32-bit values, so anything above int.MaxValue is
                // clamped rather than wrapped negative; the later MaxSide check still refuses it.
                return ((int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(b[16..])),
                        (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(b[20..])));
            case "image/jpeg":
                // Starts after the two SOI bytes, and stops while four bytes remain so a marker
                // and its length can always be read without running past the buffer.
                for (var i = 2; i + 4 <= b.Length; )
                {
                    // Every segment must begin with 0xFF; anything else means the walk has lost
                    // its place, so it gives up rather than guessing.
                    if (b[i] != 0xFF) return null;
                    var m = b[i + 1];
                    if (m == 0xFF) { i++; continue; }                       // fill byte before a marker
                    if (m is (>= 0xD0 and <= 0xD7) or 0x01 or 0xD8) { i += 2; continue; }   // restart markers, TEM, SOI: no length follows
                    if (m is 0xD9 or 0xDA) return null;                     // end of image, or scan data with no size in its header
                    // The length counts its own two bytes but not the marker, so the next segment
                    // starts at i + 2 + len.
                    var len = BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]);
                    if (len < 2) return null;                               // impossible - a length counts its own two bytes
                    // C4, C8 and CC share the range but are not frames, so they are skipped; in a
                    // frame the height comes before the width, at i + 5 and i + 7.
                    if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) // a start-of-frame marker carries the size
                        return i + 9 > b.Length ? null
                             : ((int)BinaryPrimitives.ReadUInt16BigEndian(b[(i + 7)..]), (int)BinaryPrimitives.ReadUInt16BigEndian(b[(i + 5)..]));
                    // Nothing bounds i here, but the loop test stops the walk once the next marker
                    // would lie beyond the buffer.
                    i += 2 + len;
                }
                return null;
        }
        return null;
    }

    /// <summary>
    /// Why a picture cannot be added, counting ones already attached - <c>null</c> when it can.
    /// The count and the stated length are checked before the file is read.
    /// </summary>
    /// <remarks>
    /// The wording is the shopkeeper's way out, not the program's - it names the shortcut that
    /// removes a picture.
    /// </remarks>
    public static string? Refusal(int attached, string name, long length, Func<byte[]> read, out IssuePicture? picture)
    {
        ArgumentNullException.ThrowIfNull(read);
        picture = null;

        // Counted first, so a full report refuses before the file is opened at all.
        if (attached >= MaxCount)
            return $"A report takes up to {MaxCount} pictures. Remove one (Ctrl-1 to Ctrl-{MaxCount}) to add another.";

        // The stated length is trusted only to refuse early; the bytes actually read are weighed
        // again below.
        if (length > MaxBytes)
            return $"{name} is {Megabytes(length)} - a picture can be at most {MaxBytes / 1048576} MB. Make it smaller, or send part of it.";

        byte[] bytes;
        // Only read failures become a sentence; any other exception from the delegate still
        // propagates.
        try { bytes = read(); }
        catch (IOException) { return name + " could not be read."; }
        catch (UnauthorizedAccessException) { return name + " could not be read."; }

        // A file can be renamed .jpg or grow since it was looked at - trust nothing about its
        // length, and nothing from its name about what it is.
        if (bytes.Length > MaxBytes)
            return $"{name} is {Megabytes(bytes.Length)} - a picture can be at most {MaxBytes / 1048576} MB. Make it smaller, or send part of it.";
        if (Sniff(bytes) is null)
            return name + " is not a PNG or JPEG picture. Only PNG and JPEG pictures can be added.";

        // A zero width or height counts as unreadable, the same as a header that gives no size.
        if (Size(bytes) is not { Width: > 0, Height: > 0 } size)
            return name + " could not be read as a picture.";

        // Each side is checked alone and the product in long, since 12000 x 12000 would overflow
        // int; for example 6000 x 5000 is 30 megapixels and refused even though both sides pass.
        if (size.Width > MaxSide || size.Height > MaxSide || (long)size.Width * size.Height > MaxPixels)
            return string.Create(CultureInfo.InvariantCulture, $"{name} is {size.Width} x {size.Height} pixels - a picture can be at most {MaxPixels / 1_000_000} megapixels.");

        // picture is set only on this path, so a non-null result always leaves it null.
        picture = new IssuePicture(bytes);
        return null;
    }

    /// <summary>Whole kilobytes under a megabyte, otherwise tenths of one - for the sentences above.</summary>
    public static string Megabytes(long bytes) => bytes < 1024 * 1024
        ? (Math.Max(1L, (bytes + 1023) / 1024)).ToString(CultureInfo.InvariantCulture) + " KB"
        : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
