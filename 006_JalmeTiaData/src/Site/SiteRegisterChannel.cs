/*
 * Sends one register event, or a snapshot of the register list, to the site as signed JSON through
 * the shared SiteClient, and turns the site's response into a result the register can act on. Both
 * posts pass idempotent: true and the same signer. A response that never reached the site becomes
 * "not yet" or "unreachable". A successful response is read for its answer. Any other response
 * goes through Refusal, and reconciling reuses that mapping. The class holds only the client and
 * the signer.
 */
using System.Text.Json;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>
/// The site's register door, as the register talks to it: one event signed on its way,
/// whatever the site says back. Nothing here keeps anything.
/// </summary>
public sealed class SiteRegisterChannel(SiteClient client, IRegisterSigner signer) : IRegisterEventChannel
{
    /// <summary>The door.</summary>
    public const string EventPath = "/api/v1/registers/event";

    /// <summary>The door for a register list snapshot.</summary>
    public const string ReconcilePath = "/api/v1/registers/reconcile";

    /// <summary>
    /// Primary-constructor parameters are not checked on their own, so a null client or signer
    /// fails here at construction instead of on the first send.
    /// </summary>
    private readonly SiteClient _client = client ?? throw new ArgumentNullException(nameof(client));
    private readonly IRegisterSigner _signer = signer ?? throw new ArgumentNullException(nameof(signer));

    /// <inheritdoc />
    public string Name => _client.Options.IsDefault ? "Lakeshore's site" : "Lakeshore's site (" + _client.Options.Host + ")";

    /// <inheritdoc />
    public async Task<EventDelivery> SendAsync(RegisterEvent e, CancellationToken cancellationToken = default)
    {
        // A null event throws before anything is posted.
        ArgumentNullException.ThrowIfNull(e);
        var r = await _client
            .PostJsonAsync(EventPath, SiteClient.JsonBytes(e), _signer, idempotent: true, cancellationToken)
            .ConfigureAwait(false);
        // Nothing reached the site, so the event stays undelivered and the client's own message
        // says why.
        if (!r.Reached)
        {
            return EventDelivery.NotYet(r.Message);
        }

        if (r.IsSuccess)
        {
            // The answer is read only from a successful response.
            var answer = r.Read<EventAnswer>();
            var outcome = answer?.Outcome;
            // A success without an outcome does not count as delivered. An empty or missing
            // Outcome gives NotYet. The answer! is safe because a non-empty outcome means the
            // answer was read.
            return outcome is { Length: > 0 }
                ? EventDelivery.Done(outcome, Said(e, outcome, answer!.Duplicate), answer.Duplicate)
                : EventDelivery.NotYet("Lakeshore's site answered, but not with what it did with the change. Kept here; it is sent again.");
        }

        // The site was reached but said no, so the refusal kind decides what happens to the event.
        return Refusal(r);
    }

    /// <inheritdoc />
    public async Task<ReconcileResult> ReconcileAsync(RegisterListSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var r = await _client
            .PostJsonAsync(ReconcilePath, SiteClient.JsonBytes(snapshot), _signer, idempotent: true, cancellationToken)
            .ConfigureAwait(false);
        // An unreached site and an unreadable reply both end up as Unreachable.
        if (!r.Reached)
        {
            return ReconcileResult.Unreachable(r.Message);
        }

        if (!r.IsSuccess)
        {
            // Reuses the event mapping. A result whose Refusal is None is reported as unreachable
            // rather than refused.
            var refusal = Refusal(r);
            return refusal.Refusal == SiteRefusal.None
                ? ReconcileResult.Unreachable(refusal.Message)
                : ReconcileResult.Refused(refusal.Refusal, refusal.Message);
        }

        var list = r.Read<SiteRegisterList>();
        // The result is unreachable when the body does not read as a list or has no Registers.
        return list?.Registers is null
            ? ReconcileResult.Unreachable("Lakeshore's site answered, but not with a register list this register can read.")
            : ReconcileResult.Of(list);
    }

    /// <summary>One line about what the site did with the change - for the register's own news.</summary>
    public static string Said(RegisterEvent e, string outcome, bool duplicate)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Only the three "applied" arms append this text; the others ignore duplicate.
        var again = duplicate ? " (it had it already)" : string.Empty;
        // Arms are tried in order: kind-specific outcomes first, then outcomes for any kind, then
        // the raw outcome is echoed. For example, (Rename, "ignored") gives "Told Lakeshore's
        // site; nothing to change there.", and (Admit, "weird") gives "Told Lakeshore's site
        // (weird).".
        return (e.Kind, outcome) switch
        {
            (RegisterEventKind.Retire, "applied") => "Told Lakeshore's site: it is out of use there too, and no longer counted as a paid-for register" + again + ".",
            (RegisterEventKind.Retire, "already") => "Told Lakeshore's site: it had already taken that register out of use there.",
            (RegisterEventKind.Retire, "self") => "Told Lakeshore's site; it does not take a register out of use on that register's own word.",
            (RegisterEventKind.Rename, "applied") => "Told Lakeshore's site: renamed" + again + ".",
            (RegisterEventKind.Admit, "applied") => "Told Lakeshore's site: added" + again + ".",
            (_, "unknown-register") => "Told Lakeshore's site; it doesn't have that register (it was never set up there).",
            (_, "ignored") => "Told Lakeshore's site; nothing to change there.",
            _ => "Told Lakeshore's site (" + outcome + ")."
        };
    }

    private static EventDelivery Refusal(SiteResponse r)
    {
        // A missing SiteError becomes empty, so the Request arm can tell whether the site itself
        // gave a reason.
        var detail = r.SiteError ?? string.Empty;
        // A missing status shows as 0 in the held message.
        var status = r.Status is { } s ? (int)s : 0;
        // Key, clock, revoked and throttled refusals hold the event with the shared explanation
        // plus what happens next. Unsigned keeps the client's message. A Request refusal is final
        // only when RefusedForGood is set. Any other refusal falls back to NotYet.
        return r.Refusal switch
        {
            SiteRefusal.UnknownKey => EventDelivery.Held(SiteRefusal.UnknownKey, SiteRefusals.Explain(SiteRefusal.UnknownKey) + " Kept here; it goes once the register is activated."),
            SiteRefusal.ClockSkew => EventDelivery.Held(SiteRefusal.ClockSkew, SiteRefusals.Explain(SiteRefusal.ClockSkew) + " Kept here; set the date and time."),
            SiteRefusal.RevokedKey => EventDelivery.Held(SiteRefusal.RevokedKey, SiteRefusals.Explain(SiteRefusal.RevokedKey) + " Kept here."),
            SiteRefusal.Unsigned => EventDelivery.Held(SiteRefusal.Unsigned, r.Message),
            SiteRefusal.Throttled => EventDelivery.Held(SiteRefusal.Throttled, SiteRefusals.Explain(SiteRefusal.Throttled) + " Kept here; it is sent again in a while."),
            SiteRefusal.Request => r.RefusedForGood
                ? EventDelivery.RefusedForGood("Lakeshore's site refused it and will not take it again: " + (detail.Length > 0 ? detail : r.Message))
                : EventDelivery.Held(SiteRefusal.Request, detail.Length > 0
                    ? $"Lakeshore's site did not take it ({status}: {detail}) and did not say it never will. Kept here; it is sent again in a while."
                    : $"Something between this register and Lakeshore's site refused it ({status}, not the site's own answer - a firewall or a filter?). Kept here; it is sent again in a while."),
            _ => EventDelivery.NotYet(r.Message)
        };
    }

    /// <summary>The site's answer at the event's door.</summary>
    private sealed record EventAnswer(
        string Id,
        string Outcome,
        bool Duplicate);
}
