using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalmeTia.Core.Update;

/// <summary>The document a press is handed over as — the id of a request with its manifest and signature.</summary>
/// <remarks>
/// The request is a normal file under <see cref="UpdateTask.UpdatesFolder"/>. A document that
/// lacks any of its three parts is not trusted.
/// </remarks>
/// <param name="Id">Names the staged request. Only a well-formed id is trusted.</param>
/// <param name="Manifest">The release manifest the request is for.</param>
/// <param name="Signature">The manifest's signature.</param>
public sealed partial record UpdateRequest(string Id, string Manifest, string Signature)
{
    /// <summary>The name the document wears wherever it is written.</summary>
    public const string FileName = "update-request.json";

    /// <summary>Well above a well-formed request; small enough that reading one cannot harm.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the written document
    /// parses back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A freshly minted request id — the staging folder's own name.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>True for an id that names a staging folder and nothing further away.</summary>
    public static bool IsId(string? id) => id is not null && Safe().IsMatch(id);

    /// <summary>The document as this program writes one.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>An empty result means no request is staged or would be trusted.</summary>
    public static UpdateRequest? Parse(string? text)
    {
        // The length is checked before deserialising, so an oversized document is never parsed.
        if (string.IsNullOrEmpty(text) || text.Length > MaxBytes) { return null; }
        try
        {
            var request = JsonSerializer.Deserialize<UpdateRequest>(text, Json);
            // JSON that deserialises but carries a malformed id or an empty manifest or signature
            // is treated as no request.
            return request is not null && IsId(request.Id)
                   && !string.IsNullOrEmpty(request.Manifest)
                   && !string.IsNullOrEmpty(request.Signature) ? request : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Exactly 32 lowercase hex digits, the shape NewId mints, so an id can hold no separator or
    /// dot that leads outside the staging folder.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex Safe();
}
