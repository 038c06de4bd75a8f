namespace JalmeTia.Core.Site;

/// <summary>An owner's request to the vendor, signed under <see cref="ProtocolLabels.OwnerVendorRequest"/>.</summary>
public sealed record OwnerVendorRequest;
