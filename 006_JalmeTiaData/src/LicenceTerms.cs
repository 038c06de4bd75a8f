using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// The licence terms the signed Authority has delivered to this machine.
/// </summary>
public sealed record LicenceTerms
{
    /// <summary>No Authority licence has ever been delivered to this machine in this tenant.</summary>
    public static LicenceTerms NotHeld { get; } = new() { Held = false };

    /// <summary>
    /// The public constructor gives Held = true. NotHeld is the one way the code here produces
    /// false.
    /// </summary>
    public LicenceTerms()
    {
    }

    /// <summary>Whether an Authority licence is held; true unless set otherwise.</summary>
    public bool Held { get; init; } = true;

    /// <summary>The Authority's opaque stable customer key, once one exists.</summary>
    public string? CustomerKey { get; init; }

    /// <summary>True only when there is an activation and it is not a stand-in.</summary>
    public bool Activated { get; init; }

    /// <summary>Whether this machine may still sign over from the line it was first licensed on. See
    /// <see cref="LicenceMigration.Eligible"/>.</summary>
    public bool MigrationEligible { get; init; }

    /// <summary>The trusted licence keys.</summary>
    public LicenceKeySet Keys { get; init; } = LicenceKeySet.BuiltIn;

    /// <summary>The patch/update publisher's key, independent of <see cref="Keys"/>. It defaults to the
    /// built-in patch key.</summary>
    public string ReleasePublicKey { get; init; } = GtKeys.ReleasePublicKey;

    /// <summary>When the window to sign over ends.</summary>
    public DateTimeOffset GraceEnds { get; init; } = LicenceMigration.GraceEnds;

    /// <summary>The terms for an activation, or <see cref="NotHeld"/> for a developer build without one.</summary>
    public static LicenceTerms For(Activation? activation, bool developerBuild, string? extraKey = null)
    {
        // A developer build without an activation holds no licence at all. A developer build with
        // an activation still gets full terms.
        if (developerBuild && activation is null)
        {
            return NotHeld;
        }

        // Any caller that is not a developer build gets held terms, even with no activation:
        // Activated is false, and CustomerKey is null.
        return new LicenceTerms
        {
            CustomerKey = activation?.CustomerKey,
            Activated = activation is not null && !activation.StandIn,
            MigrationEligible = LicenceMigration.Eligible(activation),
            Keys = TrustedLicenceKeys.Keys(developerBuild, extraKey),
        };
    }
}
