namespace JalmeTia.Core.Site;

/// <summary>How asking GALBERIX's site for a PIN reset ended: the signed grant and what it says, or
/// why there is none.</summary>
public sealed record PinResetAsk(SignedText? Signed, PinResetGrant? Grant)
{
    /// <summary>Why no grant came, in words to show; null when one did.</summary>
    public string? Problem { get; init; }

    /// <summary>Whether a grant came.</summary>
    public bool Granted => Signed is not null && Grant is not null;

    public static PinResetAsk Refused(string problem) => new(null, null) { Problem = problem };
}
