using System.Text.Json;

namespace JalmeTia.Core.Site;

/// <summary>Reading GALBERIX's site's refusals: which kind each is, whether it is for good, and what
/// to tell a person about it.</summary>
public static class SiteRefusals
{
    /// <summary>The kind of refusal a status and the site's <c>error</c> reason say; <see cref="SiteRefusal.None"/>
    /// for an answer that is no refusal.</summary>
    public static SiteRefusal Classify(int? status, string? error)
    {
        var said = error ?? string.Empty;
        bool Says(string word) => said.Contains(word, StringComparison.OrdinalIgnoreCase);
        return status switch
        {
            429 => SiteRefusal.Throttled,
            // The site's signature gate answers 401 and 403 for the register's key itself.
            401 or 403 when Says("revoked") => SiteRefusal.RevokedKey,
            401 or 403 when Says("clock") || Says("skew") => SiteRefusal.ClockSkew,
            401 or 403 when Says("unknown") => SiteRefusal.UnknownKey,
            401 => SiteRefusal.Unsigned,
            >= 400 and < 500 => SiteRefusal.Request,
            _ => SiteRefusal.None,
        };
    }

    /// <summary>Whether the refusal came from the site's signature gate - about this register's key
    /// or clock - rather than about what was asked.</summary>
    public static bool FromTheGate(SiteRefusal refusal) =>
        refusal is SiteRefusal.UnknownKey or SiteRefusal.ClockSkew or SiteRefusal.RevokedKey or SiteRefusal.Unsigned;

    /// <summary>The withdrawal a revoked-key refusal's body carries - when and why, where it says;
    /// null when the body is not such a refusal.</summary>
    public static SiteRevocation? Revocation(string? body, DateTimeOffset learnedAt)
    {
        try
        {
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object
                || !root.TryGetProperty("error", out var error) || error.ValueKind is not JsonValueKind.String
                || !(error.GetString() ?? string.Empty).Contains("revoked", StringComparison.OrdinalIgnoreCase))
                return null;
            DateTimeOffset? at = root.TryGetProperty("revokedAt", out var when) && when.ValueKind is JsonValueKind.String
                && LicenceFormat.TryTime(when.GetString(), out var time) ? time : null;
            string? why = root.TryGetProperty("reason", out var reason) && reason.ValueKind is JsonValueKind.String ? reason.GetString() : null;
            return new SiteRevocation(learnedAt, at, why);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Whether sending again can never help: 402, 404, or an expired subscription in a 422.</summary>
    public static bool ForGood(int? status, string? body) => status switch
    {
        402 or 404 => true,
        422 => (body ?? string.Empty).Contains("expired", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>A refusal, in words.</summary>
    public static string Explain(SiteRefusal refusal) => refusal switch
    {
        SiteRefusal.None => "GALBERIX's site did not refuse.",
        SiteRefusal.UnknownKey => "GALBERIX's site does not know this register's key: it is not activated there.",
        SiteRefusal.ClockSkew => "GALBERIX's site refused: this computer's date and time are too far from the site's.",
        SiteRefusal.RevokedKey => "GALBERIX's site has withdrawn this register's key: it was taken out of use there.",
        SiteRefusal.Unsigned => "GALBERIX's site did not accept this register's signature.",
        SiteRefusal.Request => "GALBERIX's site refused the request.",
        SiteRefusal.Throttled => "GALBERIX's site is taking no more from this register just now.",
        _ => refusal.ToString(),
    };
}
