/*
 * Sends a licence check-in to the site and turns the reply into a LicenceCheckInAnswer.
 * CheckInAsync builds a CheckInBody from the request and posts it as JSON with the signer through
 * SiteClient. On a 200 it reads the reply's status string and signed documents; on any other
 * outcome it maps the refusal or HTTP status to an answer kind. Signed and SiteTime turn loose
 * reply fields into SignedText values and UTC times, giving null for fields that are incomplete or
 * unparseable.
 */
using System.Net;
using System.Text.Json.Serialization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

public static class SiteLicence
{
    private sealed record CheckInBody(
        string Version,
        IReadOnlyList<string> Reads,
        int KeysSequence,
        string? Holding,
        int InstructionsSequence,
        HeadsBody? Heads,
        string? RecoverySheetKeyId);

    private sealed record HeadsBody(IReadOnlyDictionary<string, string> Registers, string? CompanyKey);

    /// <summary>
    /// Every field is nullable, so a reply that omits any of them still deserializes and is handled
    /// by the null checks in CheckInAsync.
    /// </summary>
    private sealed record CheckInReply(string? Status, SignedBody? Licence, SignedBody? Seats, SignedBody? Keys,
        string? Time, List<SignedBody>? Instructions);

    private sealed record ClockBody(string? Time);

    public const string CheckInPath = "/api/v1/licence/check-in";

    public static async Task<LicenceCheckInAnswer> CheckInAsync(SiteClient client, IRegisterSigner signer,
        LicenceCheckInRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(request);

        // Reads always names both licence formats. Holding carries LicenceDocuments.Time of the
        // held licence, or null when the request holds none.
        byte[] body = SiteClient.JsonBytes(new CheckInBody(request.Version, ["licence-v1", "licence-v2"], request.KeysSequence,
            request.Holding is { } h ? LicenceDocuments.Time(h) : null, request.InstructionsSequence,
            request.Heads is { } hd ? new HeadsBody(hd.Registers, hd.CompanyKey) : null, request.RecoverySheetKeyId));
        var response = await client.PostJsonAsync(CheckInPath, body, signer, true, cancellationToken).ConfigureAwait(false);
        // An unreached site returns at once with the response's own message and failure, before
        // any status is read.
        if (!response.Reached) return new LicenceCheckInAnswer(LicenceCheckInKind.NotReached, response.Message) { Failure = response.Failure };

        // A missing status becomes 0, which matches no success and falls through to the refusal
        // switch below.
        int status = (int)response.Status.GetValueOrDefault();
        if (status == 200)
        {
            var reply = response.Read<CheckInReply>();
            // Each part of the grant is null wherever the reply lacks either its text or its
            // signature.
            var grant = new LicenceGrant(Signed(reply?.Licence), Signed(reply?.Seats), Signed(reply?.Keys));
            var time = SiteTime(reply?.Time);
            // Instructions missing text or signature are dropped by OfType rather than kept as
            // nulls, and a missing list gives an empty one.
            IReadOnlyList<SignedText> instructions = [.. (reply?.Instructions ?? []).Select(Signed).OfType<SignedText>()];
            // An unknown or missing status string gives Refused with no grant, nonce or
            // instructions attached.
            return reply?.Status switch
            {
                "licensed" => new LicenceCheckInAnswer(LicenceCheckInKind.Licensed, "Tellbrook's site sent a fresh licence.") { Grant = grant, Nonce = response.Nonce, SiteTime = time, Instructions = instructions },
                "over-seats" => new LicenceCheckInAnswer(LicenceCheckInKind.OverSeats, "This shop's account pays for fewer registers than it is using.") { Grant = grant, Nonce = response.Nonce, SiteTime = time, Instructions = instructions },
                _ => new LicenceCheckInAnswer(LicenceCheckInKind.Refused, "Tellbrook's site answered the check-in in a way this program does not read."),
            };
        }

        // Named refusals are checked before status codes. Throttled is reported as NotReached. 503
        // is matched before the general 5xx arm, so 503 gives Unavailable while 502 gives
        // NotReached. Anything else, such as 404, is Refused.
        return response.Refusal switch
        {
            SiteRefusal.RevokedKey => new LicenceCheckInAnswer(LicenceCheckInKind.Revoked, SiteRefusals.Explain(SiteRefusal.RevokedKey)),
            SiteRefusal.UnknownKey => new LicenceCheckInAnswer(LicenceCheckInKind.UnknownKey, SiteRefusals.Explain(SiteRefusal.UnknownKey)),
            SiteRefusal.ClockSkew => new LicenceCheckInAnswer(LicenceCheckInKind.ClockSkew, SiteRefusals.Explain(SiteRefusal.ClockSkew)) { SiteTime = SiteTime(response.Read<ClockBody>()?.Time) },
            SiteRefusal.Throttled => new LicenceCheckInAnswer(LicenceCheckInKind.NotReached, response.Message) { Failure = response.Failure },
            _ when status == (int)HttpStatusCode.ServiceUnavailable => new LicenceCheckInAnswer(LicenceCheckInKind.Unavailable, "Tellbrook's site's licensing is unavailable just now."),
            _ when status >= 500 => new LicenceCheckInAnswer(LicenceCheckInKind.NotReached, response.Message) { Failure = response.Failure },
            _ => new LicenceCheckInAnswer(LicenceCheckInKind.Refused, response.Message),
        };
    }

    /// <summary>
    /// Both parts must be present. For example, Text "abc" with a null Signature gives null.
    /// </summary>
    internal static SignedText? Signed(SignedBody? body) => body is { Text: { } t, Signature: { } s } ? new SignedText(t, s) : null;

    /// <summary>
    /// Text without an offset is read as UTC and every result is adjusted to UTC. Null or
    /// unparseable text gives null rather than throwing.
    /// </summary>
    private static DateTimeOffset? SiteTime(string? text) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var time)
            ? time
            : null;
}

internal sealed record SignedBody(string? Text, string? Signature);
