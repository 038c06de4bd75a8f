namespace JalmeTia.Data.Site;

/// <summary>What a reconcile brought back: nothing reached the site, a refusal, or the
/// register as the site holds it.</summary>
public sealed record ReconcileResult(bool Reached, Core.Site.SiteRegisterList? Site, string Message, Core.Site.SiteRefusal Refusal = Core.Site.SiteRefusal.None)
{
    /// <summary>True when the site was reached or gave a refusal.</summary>
    public bool Answered => Reached || Refusal != Core.Site.SiteRefusal.None;

    public static ReconcileResult Of(Core.Site.SiteRegisterList site) => new(true, site, "up to date");

    /// <summary>
    /// Reached is false and Refusal is None here, so Answered is false.
    /// </summary>
    public static ReconcileResult Unreachable(string why) => new(false, null, why);

    /// <summary>
    /// Reached stays false with no register list, yet Answered is true because of the refusal.
    /// </summary>
    public static ReconcileResult Refused(Core.Site.SiteRefusal refusal, string why) => new(false, null, why, refusal);
}
