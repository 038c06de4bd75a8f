/*
 * Runs activation against the site in three steps. StartAsync posts the computer's key and the
 * kind of activation and turns the reply into a ticket. PollAsync is then asked with that ticket,
 * mapping the site's status word to an ActivationState; an approval from a licensing site yields
 * an Activation only after its licence passes LicenceRule.Own here. ReleaseAsync posts the key to
 * let it go. NotReached separates an unreached, throttled or failing site from a refusal, so
 * StartAsync throws, PollAsync answers NoAnswer and ReleaseAsync answers PairingRelease.NoAnswer.
 */
using System.Net;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>
/// Activation on GALBERIX's site itself, through the one <see cref="SiteClient"/>: the code is asked for under this
/// computer's signed key, and an approval counts only once the licence it brings checks under the keys this build
/// trusts, for this computer's key, on the clock given.
/// </summary>
public sealed class SiteActivation : IActivation
{
    public const string StartPath = "/api/v1/activation/start";
    public const string ReleasePath = "/api/v1/activation/release";
    /// <summary>
    /// The ticket id is escaped onto this prefix: an id of "ab/c" is asked for at
    /// /api/v1/activation/ab%2Fc.
    /// </summary>
    private const string CodesPath = "/api/v1/activation/";

    private sealed record StartBody(string Kind, string PublicKey);
    /// <summary>
    /// Every reply field is nullable, so each missing value is checked or defaulted in the code
    /// below.
    /// </summary>
    private sealed record StartReply(string? Id, string? UserCode, string? ApproveAt, DateTimeOffset? ExpiresAt, int? PollSeconds);
    private sealed record PollReply(string? Status, string? Message, bool Approved, ActivationBody? Activation,
        SignedBody? Licence, SignedBody? Seats, SignedBody? Keys);
    private sealed record ActivationBody(string? CustomerKey, string? RegisterName, string? SiteRegisterId, bool Licensed);
    private sealed record ReleaseBody(string PublicKey);
    private sealed record ReleaseReply(string? Status);

    private readonly SiteClient _client;
    /// <summary>
    /// The key set this build trusts; a key statement adopted during a check is used only for that
    /// check.
    /// </summary>
    private readonly LicenceKeySet _keys;

    /// <param name="keys">The licence keys this build reads a licence by.</param>
    public SiteActivation(SiteClient client, LicenceKeySet keys)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(keys);
        _client = client;
        _keys = keys;
    }

    /// <inheritdoc />
    public bool IsStandIn => false;

    /// <inheritdoc />
    public string Explanation => _client.Options.IsDefault
        ? "This computer asks GALBERIX's site."
        : "This computer asks the development site " + _client.Options.Host + ", not GALBERIX's own.";

    /// <inheritdoc />
    public async Task<ActivationTicket> StartAsync(ActivationRequest request, IRegisterSigner signer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(signer);
        // Each ask makes a new code, so it is sent once whatever happens to the answer.
        var r = await _client.PostJsonAsync(StartPath, SiteClient.JsonBytes(new StartBody(Word(request.Kind), request.PublicKey)),
            signer, idempotent: false, cancellationToken).ConfigureAwait(false);
        // A Held outcome is thrown with the client's own message, before reachability is looked
        // at.
        if (r.Outcome is SiteOutcome.Held) throw new ActivationException(r.Message);
        if (NotReached(r) is { } failure) throw new ActivationException(failure);
        // A Request refusal shows the site's own words; other refusals are explained by
        // SiteRefusals, and HTTP 409 Conflict marks the computer as already activated.
        if (!r.IsSuccess)
            throw new ActivationException(r.Refusal is SiteRefusal.Request ? r.Message : SiteRefusals.Explain(r.Refusal))
            {
                AlreadyActivated = r.Status == HttpStatusCode.Conflict,
            };
        // A reply without an id or a user code is not a ticket. Missing values get defaults: no
        // ExpiresAt means MaxValue, no end; no PollSeconds means 5 seconds; a PollSeconds of 0 or
        // below becomes 1 second.
        return r.Read<StartReply>() is { Id.Length: > 0, UserCode.Length: > 0 } t
            ? new ActivationTicket(request.Kind, t.Id, t.UserCode, t.ApproveAt ?? SitePages.SignIn.Host,
                t.ExpiresAt ?? DateTimeOffset.MaxValue, TimeSpan.FromSeconds(Math.Max(1, t.PollSeconds ?? 5)))
            : throw new ActivationException("GALBERIX's site answered, but not with a code this program reads.");
    }

    /// <inheritdoc />
    public async Task<ActivationPoll> PollAsync(ActivationTicket ticket, IRegisterSigner signer, DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(signer);
        var r = await _client.GetAsync(CodesPath + Uri.EscapeDataString(ticket.Id), signer, cancellationToken).ConfigureAwait(false);
        // Unlike StartAsync, nothing throws here. A Held outcome counts as Failed, while an
        // unreached site gives NoAnswer with its Failure attached.
        if (r.Outcome is SiteOutcome.Held) return new ActivationPoll(ActivationState.Failed, r.Message);
        if (NotReached(r) is { } failure) return new ActivationPoll(ActivationState.NoAnswer, failure.Summary) { Failure = failure };
        // A revoked key is flagged with KeyRevoked; a 404 names the code the owner typed.
        if (!r.IsSuccess)
            return r.Refusal is SiteRefusal.RevokedKey
                ? new ActivationPoll(ActivationState.Failed, SiteRefusals.Explain(SiteRefusal.RevokedKey)) { KeyRevoked = true }
                : new ActivationPoll(ActivationState.Failed, r.Status == HttpStatusCode.NotFound
                    ? "GALBERIX's site does not know the code " + ticket.UserCode + "." : r.Message);

        var reply = r.Read<PollReply>();
        // A missing reply, or any status word not listed, falls to Failed.
        var state = reply?.Status switch
        {
            "pending" => ActivationState.Waiting,
            "approved" => ActivationState.Approved,
            "refused" => ActivationState.Refused,
            "no-seat" => ActivationState.NoSeat,
            "email-unconfirmed" => ActivationState.EmailUnconfirmed,
            "expired" => ActivationState.Expired,
            "wrong-kind" => ActivationState.WrongKind,
            _ => ActivationState.Failed,
        };
        // A reply with status "expired" and no message reads "GALBERIX's site answered: expired."
        var message = reply?.Message is { Length: > 0 } said ? said : "GALBERIX's site answered: " + (reply?.Status ?? "nothing this program reads") + ".";
        // Every state but Approved returns here, still saying whether the owner approved it on the
        // site.
        if (state != ActivationState.Approved)
            return new ActivationPoll(state, message) { SiteApproved = reply?.Approved == true };
        // An approval counts only when it names both the shop's customer key and the site's
        // register id.
        if (reply!.Activation is not { CustomerKey.Length: > 0, SiteRegisterId.Length: > 0 } added)
            return new ActivationPoll(ActivationState.Failed, "GALBERIX's site approved this register, but its answer does not say for which shop.");

        // The grant is built even for a site that does not license; it is checked, and kept in the
        // Activation, only when Licensed is set.
        var grant = new LicenceGrant(SiteLicence.Signed(reply.Licence)!, SiteLicence.Signed(reply.Seats)!, SiteLicence.Signed(reply.Keys)!);
        // A site that licenses what it activates is taken at its word only when the licence checks here.
        if (added.Licensed && NotTaken(grant, added.CustomerKey, signer.Identity.Fingerprint, now) is { } why)
            return new ActivationPoll(ActivationState.Waiting, "Approved on GALBERIX's site; waiting for a licence this register can take.")
            {
                SiteApproved = true,
                LicenceNotTaken = why,
            };
        // A missing register name becomes empty; the site is recorded as the client's base URL.
        return new ActivationPoll(ActivationState.Approved, message)
        {
            Activation = new Activation(ticket.Kind, added.CustomerKey, added.RegisterName ?? string.Empty, _client.Options.BaseUrl.AbsoluteUri, added.SiteRegisterId)
            {
                Licensed = added.Licensed,
                Grant = added.Licensed ? grant : null,
            },
        };
    }

    /// <inheritdoc />
    public async Task<PairingRelease> ReleaseAsync(IRegisterSigner signer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signer);
        var r = await _client.PostJsonAsync(ReleasePath, SiteClient.JsonBytes(new ReleaseBody(signer.Identity.PublicKey)),
            signer, idempotent: true, cancellationToken).ConfigureAwait(false);
        // A Held outcome and an unreached site both count as no answer; only a reply from the site
        // decides the release.
        if (r.Outcome is SiteOutcome.Held || NotReached(r) is not null) return PairingRelease.NoAnswer;
        if (!r.IsSuccess) return r.Refusal is SiteRefusal.RevokedKey ? PairingRelease.OutOfUse : PairingRelease.Refused;
        // Any status word other than the two listed counts as Refused.
        return r.Read<ReleaseReply>()?.Status switch
        {
            "released" => PairingRelease.Released,
            "out-of-use" => PairingRelease.OutOfUse,
            _ => PairingRelease.Refused,
        };
    }

    /// <summary>Why the site gave no answer to go by: not reached, a failing server, or too many asks.</summary>
    private static SiteFailure? NotReached(SiteResponse r)
        => !r.Reached || r.Refusal is SiteRefusal.Throttled || (int)r.Status.GetValueOrDefault() >= 500
            ? r.Failure ?? new SiteFailure(SiteFailureKind.ServerTrouble, r.Message)
            : null;

    /// <summary>Why the licence an approval brought is not taken on this computer, or null when it is.</summary>
    private string? NotTaken(LicenceGrant grant, string customerKey, string fingerprint, DateTimeOffset now)
    {
        // A key statement that came with it is taken first, so a licence signed by a newer key reads.
        var keys = grant.Keys is { } statement && _keys.Adopt(statement, GtKeys.ReleasePublicKey) is { Adopted: true } adoption
            ? adoption.Keys : _keys;
        // The licence is taken only when this standing lets the register sell; a run-out licence
        // or a missing seat is a refusal too.
        var own = LicenceRule.Own(keys, customerKey, fingerprint, grant.Licence, grant.Seats, now);
        // The reason is worded by standing: RanOut gives "it has run out", NoSeat names the seat
        // statement, and any other standing is explained from the licence check's problem.
        return own.MaySell ? null : "GALBERIX's site approved this register, but the licence it sent was not taken: " + (own.Standing switch
        {
            LicenceStanding.RanOut => "it has run out",
            LicenceStanding.NoSeat => "its seat statement leaves this register out",
            _ => LicenceCheck.Explain(own.Problem),
        }) + ".";
    }

    /// <summary>
    /// Any kind other than NewShop and AddRegister is sent as "replace-register".
    /// </summary>
    private static string Word(ActivationKind kind) => kind switch
    {
        ActivationKind.NewShop => "new-shop",
        ActivationKind.AddRegister => "add-register",
        _ => "replace-register",
    };
}
