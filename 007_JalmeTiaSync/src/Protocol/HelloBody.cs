using JalmeTia.Core.Sync;

namespace JalmeTia.Sync.Protocol;

// The body of both a Hello request and a Hello reply — the same record on each side.
public sealed record HelloBody(
    VersionAdvert Advert)
{
    // This station's presented licence group.
    public LicenceBody Licence { get; init; }

    // The generation this station wants to be appended at, or null.
    public int? Generation { get; init; }
}
