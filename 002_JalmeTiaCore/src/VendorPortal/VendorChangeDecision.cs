namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// Staff decision on a vendor's change request, matched to it by RequestId: accepted or turned
/// down, what was saved on the vendor when accepted (<see cref="Applied"/>) and what it replaced
/// (<see cref="Before"/>), by whom, on which register, and when.
/// </summary>
public sealed record VendorChangeDecision(
    string RequestId,
    Guid VendorId,
    string VendorCode,
    bool Accepted,
    VendorDetails? Applied,
    string? Note,
    string By,
    bool AdminPinEntered,
    int Register,
    DateTimeOffset At)
{
    /// <summary>The vendor's details as they were before an acceptance saved <see cref="Applied"/>.</summary>
    public VendorDetails? Before { get; init; }
}
