using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// <summary>What sending a released event to the site came to. Delivered means the site
/// answered; NotYet is transport or an unexpected answer, so the queue tries again later.</summary>
public sealed record EventDelivery(
    EventDeliveryOutcome Outcome,
    string? SiteOutcome,
    string Message,
    bool Duplicate = false,
    SiteRefusal Refusal = SiteRefusal.None)
{
    /// <summary>
    /// A duplicate also counts as delivered: the site has the event already.
    /// </summary>
    public bool Delivered => Outcome == EventDeliveryOutcome.Delivered;

    /// <summary>Whether the site gave an answer, a refusal included.</summary>
    public bool Answered => Outcome != EventDeliveryOutcome.NotYet || Refusal != SiteRefusal.None;

    public static EventDelivery Done(string siteOutcome, string message, bool duplicate = false)
        => new(EventDeliveryOutcome.Delivered, siteOutcome, message, duplicate);

    /// <summary>An event the site will never accept.</summary>
    public static EventDelivery RefusedForGood(string why) => new(EventDeliveryOutcome.Refused, null, why, Refusal: SiteRefusal.Request);

    public static EventDelivery NotYet(string why) => new(EventDeliveryOutcome.NotYet, null, why);

    /// <summary>
    /// A hold keeps the event in the queue (NotYet) while still recording the site's refusal.
    /// </summary>
    public static EventDelivery Held(SiteRefusal refusal, string why) => new(EventDeliveryOutcome.NotYet, null, why, Refusal: refusal);
}
