namespace JalmeTia.Data.Sqlite;

using System.Text.Json;

using JalmeTia.Core.Backup;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;

/// <summary>The exact starting shop for a local practice session.</summary>
public sealed record TrainingStart(StoreSettings Store, IReadOnlyList<RegisterUser> Users)
{
    /// <summary>The name on every generated practice receipt and report.</summary>
    public const string MadeUpStoreName = "Grey's Tack Emporium";

    /// <summary>The exact create request is a small local file, not a backup stream.</summary>
    public const int MaxBytes = 1 << 20;

    /// <summary>Make the practice identity from a live setup.</summary>
    /// <remarks>
    /// The trading numbers are kept so tax, discount, drawer, customer-order
    /// and void choices are represented truthfully. Address and backup state
    /// belong to the real shop and are replaced with neutral practice values.
    /// </remarks>
    public static TrainingStart From(StoreSettings live, IEnumerable<RegisterUser> users)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(users);

        // Only the name, address and backup are replaced; tax, discount, drawer and other trading
        // settings carry over unchanged from the live setup.
        var store = live with
        {
            StoreName = MadeUpStoreName,
            Address = string.Empty,
            Backup = BackupSettings.Default,
        };
        // The spread copies the users into a new list, so later changes to the caller's sequence
        // do not reach this start.
        return new TrainingStart(store, [.. users]);
    }

    /// <summary>Write the request as one bounded JSON document.</summary>
    public void WriteTo(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        JsonSerializer.Serialize(stream, this, PayloadJson.Options);
    }

    /// <summary>Read the operator's no-code choice without trusting the file.</summary>
    /// <returns>The normalised start, or <see langword="null"/> when the selected
    /// file is not a valid, non-empty one. The chosen name and address are never
    /// used: every practice start is again the made-up store.</returns>
    public static TrainingStart? ReadFrom(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var buffer = new MemoryStream();
        // Reads in 16 KiB chunks, so at most one chunk past the limit is ever buffered.
        var chunk = new byte[16 << 10];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // Stop as soon as the buffer passes 1 MiB (1 << 20 bytes), so an oversized file is
            // rejected before it is all read.
            if (buffer.Length > MaxBytes) return null;
        }

        if (buffer.Length == 0) return null; // an empty file is no choice at all.

        try
        {
            var request = JsonSerializer.Deserialize<TrainingStart>(
                buffer.ToArray(), PayloadJson.Options);
            if (request?.Store is null || request.Users is null) return null;
            // A PIN that fails to parse throws, and the catch below turns that into a null result.
            foreach (var user in request.Users) PinHash.Parse(user.Pin); // reject a corrupt PIN here.
            // Passing through From again discards any name, address or backup in the file.
            return From(request.Store, request.Users);
        }
        catch (Exception e) when (e is JsonException or FormatException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
