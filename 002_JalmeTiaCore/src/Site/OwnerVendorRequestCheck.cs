using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Site;

/// <summary>
/// The outcome of checking an owner's vendor request.
/// </summary>
public sealed record OwnerVendorRequestCheck(LicenceProblem Problem, OwnerVendorRequest? Request)
{
    /// <summary>True when there is no problem and a request was read.</summary>
    public bool Good => Problem is LicenceProblem.None && Request is not null;
}
