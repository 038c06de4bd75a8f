namespace JalmeTia.Core.Site;

/// <summary>The grace period for a seat that was activated against this build's licence server but holds no licence of its own.</summary>
public static class LicenceMigration
{
    /// <summary>The last instant any grace period can run to.</summary>
    public static readonly DateTimeOffset GraceEnds = new(2027, 1, 25, 0, 0, 0, TimeSpan.Zero);

    /// <summary>How long a grace period is: the length of a licence.</summary>
    public static readonly TimeSpan GraceLength = Licence.Length;

    /// <summary>When the grace period of a seat first run at <paramref name="firstRun"/> ends: <see cref="GraceLength"/> on, but never past <paramref name="graceEnds"/>.</summary>
    public static DateTimeOffset EndsFor(DateTimeOffset firstRun, DateTimeOffset graceEnds)
    {
        var ends = firstRun + GraceLength;
        // A seat first run at a time closer to graceEnds than GraceLength gets a shorter grace
        // period; one first run after graceEnds has a grace period that ends before it begins.
        return ends < graceEnds ? ends : graceEnds;
    }

    /// <returns>Whether <paramref name="activation"/> is a real, unlicensed activation with a register id, made against this build's licence server.</returns>
    /// <remarks>Says nothing about whether the grace period has opened or has already closed.</remarks>
    public static bool Eligible(Activation? activation)
        => activation is { StandIn: false, Licensed: false, SiteRegisterId.Length: > 0 }
           && string.Equals(activation.Site?.TrimEnd('/'), "https://reg.vendor.example", StringComparison.OrdinalIgnoreCase);
}
