/*
 * Asks the vendor's site to allow a PIN change at this register, either through the owner's email,
 * password and authenticator code or through a support code, and returns a refusal in plain words
 * or a verified grant. Both routes share AskAsync. It needs a held licence with a customer key,
 * posts the JSON body signed by the register, then sorts the reply into connection trouble, a
 * known error code or a grant. A grant counts only after Check passes it, first for signature and
 * binding and then for freshness against the response nonce and the injected clock.
 */
using System.Buffers.Binary;
using System.Net;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>
/// Asks GT's site to vouch for letting a PIN be changed here: the owner of a licensed shop by their GT email,
/// password and authenticator code, or GT support from a 30-minute code for one register.
/// </summary>
public sealed class PinResetDesk : IPinResetDesk
{
    /// <summary>The routes the service answers POST on.</summary>
    public const string OwnerPath = "/api/v1/pin-reset/owner";
    public const string SupportPath = "/api/v1/pin-reset/support";
    private readonly SiteClient _client;
    private readonly IRegisterSigner _signer;
    private readonly LicenceDesk _licence;
    /// <summary>
    /// Clock read only when checking whether a returned grant is still fresh.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    public PinResetDesk(SiteClient client, IRegisterSigner signer, LicenceDesk licence, Func<DateTimeOffset> now)
    {
        _client = client;
        _signer = signer;
        _licence = licence;
        _now = now;
    }

    /// <inheritdoc />
    public Task<PinResetAsk> AskAsOwnerAsync(string email, string password, string ownerCode, CancellationToken cancellationToken = default) =>
        AskAsync(OwnerPath, SiteClient.JsonBytes(new { Email = (email ?? string.Empty).Trim(), Password = password ?? string.Empty, Code = Digits(ownerCode) }),
            cancellationToken);

    /// <inheritdoc />
    public Task<PinResetAsk> AskWithSupportCodeAsync(string code, CancellationToken cancellationToken = default) =>
        AskAsync(SupportPath, SiteClient.JsonBytes(new { Code = (code ?? string.Empty).Trim() }), cancellationToken);

    /// <summary>
    /// Removes only whitespace and keeps every other character, so "123 456" becomes "123456",
    /// while "12a" stays "12a" for the site to reject.
    /// </summary>
    private static string Digits(string code) =>
        new((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    private async Task<PinResetAsk> AskAsync(string path, byte[] body, CancellationToken cancellationToken)
    {
        // GT's site can only vouch for a register it has licensed.
        var customer = _licence.Held ? _licence.Terms.CustomerKey : null;
        // This is null when no licence is held and empty when the terms carry no key, and nothing
        // is posted in either case.
        if (string.IsNullOrEmpty(customer))
        {
            return PinResetAsk.Refused("This register is not activated on GT's site, so GT's site cannot vouch for a PIN reset here.");
        }
        SiteResponse response;
        // The body holds the password or support code, so it is zeroed in finally whether the post
        // returns or throws.
        try { response = await _client.PostJsonAsync(path, body, _signer, idempotent: false, cancellationToken).ConfigureAwait(false); }
        finally { Array.Clear(body); }
        // A Held outcome is reported as the register being unable to sell, not as a network fault.
        if (response.Outcome == SiteOutcome.Held)
        {
            return PinResetAsk.Refused("This register cannot sell now, so it does not ask GT's site for anything but its licence.");
        }
        var failure = response.Failure;
        // Conflict, 422 and 429 still carry the site's JSON error code, so they fall through to
        // the error mapping below instead of being shown as connection trouble.
        if (failure is not null && response.Status is not (HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity or HttpStatusCode.TooManyRequests))
        {
            return PinResetAsk.Refused("This needs the internet and GT's site. " + failure.Heading + ": " + failure.Explanation);
        }
        if (response.IsSuccess)
        {
            // A success body without a grant passes null to Check, which refuses it there.
            return Check(response.Read<GrantReply>()?.Grant, customer, response.Nonce);
        }
        // A refusal is JSON with an error code and, where it locks, whole seconds until it unlocks.
        var failed = response.Read<ErrorReply>();
        // A RetryAfterSeconds of 86400 or more reads as "a day". Anything less, or a missing
        // value, reads as "an hour", so 3600 gives an hour.
        var words = failed?.Error switch
        {
            "owner-sign-in" => "GT's site did not accept that email, password and code. Check them, and type the code your authenticator app shows now (each code works once).",
            "support-code" => "GT's site did not accept that code. It works once, at the register GT support issued it for, for 30 minutes: check it with GT support.",
            "too-many-wrong-codes" => "Too many wrong tries for this shop. GT's site takes no more for " +
                (failed.RetryAfterSeconds >= 86_400 ? "a day" : "an hour") + " - call GT support if it cannot wait.",
            "too-many-resets" => "This shop has had too many PIN resets in the last hour. Try again later.",
            "owner-locked" => "The owner's GT account is locked for a few minutes after wrong passwords. Try again in 15 minutes.",
            "owner-two-step-not-set-up" => "The owner's two-step sign-in is not set up on GT's site, so it cannot confirm it is the owner. Set it up there, or call GT support for a code.",
            "owner-email-not-confirmed" => "The owner's email address is not confirmed on GT's site, so GT could not tell the owner about a reset. Open the link GT's site emailed, or call GT support for a code.",
            "licensing unavailable" => "GT's site cannot vouch for a PIN reset just now. Try again later, or call GT support.",
            _ => "GT's site refused: " + response.Message,
        };
        return PinResetAsk.Refused(words);
    }

    private PinResetAsk Check(SignedText? signed, string customer, string nonce)
    {
        // The grant must be signed by a licence key and name both this customer and this
        // register's signing fingerprint, so a grant meant for another shop or register fails.
        var check = PinResetGrant.Verify(signed, _licence.Keys, customer, _signer.Identity.Fingerprint);
        if (!check.Good)
        {
            return PinResetAsk.Refused("GT's site answered with " + check.Words + ". Nothing was changed; call GT support.");
        }
        // The null-forgiving operator relies on Good meaning Grant is set. Freshness is checked
        // only after the signature passes.
        var problem = check.Grant!.CheckFresh(nonce, _now());
        if (problem != PinResetProblem.None)
        {
            return PinResetAsk.Refused("GT's site answered with " + PinResetGrant.Explain(problem) + ". Check this computer's date and time, then try again.");
        }
        return new PinResetAsk(signed!, check.Grant);
    }

    private sealed record GrantReply(SignedText? Grant);
    /// <summary>
    /// This is the shape of a refusal body, where RetryAfterSeconds is given in whole seconds.
    /// </summary>
    private sealed record ErrorReply(string? Error, int? RetryAfterSeconds);
}
