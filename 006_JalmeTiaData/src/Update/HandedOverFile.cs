using System.Text.Json;
using JalmeTia.Core.Site;
using JalmeTia.Core.Update;

namespace JalmeTia.Data.Update;

/// <summary>Where the update hand-over is kept, and how everything else reads it.</summary>
public static class HandedOverFile
{
    /// <summary>The file's name within the update folder.</summary>
    public const string FileName = "update-handed-over.json";

    // The file is this code's to write, but it lives where any process on the machine may
    // be made to create one - and reading it back must not be able to fill the memory.
    private const int MaxBytes = 1024;

    /// <summary>
    /// Web defaults read camel-case names without regard to case, matching what Write produces.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Kept(string Id, string Version);

    /// <summary>The request kept in <paramref name="folder"/>, or nothing - no file, one
    /// too big, or one that is not one this code would have written.</summary>
    /// <param name="folder">The machine's update folder.</param>
    public static (string Id, string Version)? Read(string folder)
    {
        try
        {
            var file = Path.Combine(folder, FileName);
            var info = new FileInfo(file);
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (!info.Exists || info.Length > MaxBytes) { return null; }
            var kept = JsonSerializer.Deserialize<Kept>(File.ReadAllText(file), Json);
            // A file that parses but has a malformed id or version is treated the same as no file.
            return kept is null || !UpdateRequest.IsId(kept.Id)
                || !ReleaseManifest.IsVersion(kept.Version)
                ? null : (kept.Id, kept.Version);
        }
        // A file that cannot be read or parsed counts as no hand-over at all.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException) { return null; }
    }

    /// <summary>Keep the request the waiting update is taking, or - with nothing given -
    /// take the file away.</summary>
    /// <param name="folder">The machine's update folder.</param>
    /// <param name="id">What the request's stamp says, or <c>null</c> to forget.</param>
    /// <param name="version">What the request says to be, or <c>null</c> to forget.</param>
    public static void Write(string folder, string? id, string? version)
    {
        var file = Path.Combine(folder, FileName);
        // Either part missing removes the file rather than keeping half a request.
        if (id is null || version is null)
        {
            Delete(folder);
            return;
        }
        // Creates the folder if needed; a failed write throws to the caller, unlike Delete.
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, JsonSerializer.Serialize(new Kept(id, version), Json));
    }

    /// <summary>Forget a kept hand-over.</summary>
    /// <param name="folder">The machine's update folder.</param>
    public static void Delete(string folder)
    {
        // Deleting a file that is already gone or locked is ignored, so forgetting never throws
        // for those cases.
        try { File.Delete(Path.Combine(folder, FileName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
