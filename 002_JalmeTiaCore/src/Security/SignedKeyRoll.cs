using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Security;

/// <summary>
/// A <see cref="KeyRoll"/> together with the admin's acceptance of it and,
/// when the site rather than a shop admin accepted it, the site's signed
/// instruction.
/// </summary>
public sealed record SignedKeyRoll(KeyRoll Roll, string AdminApproval)
{
    /// <summary>
    /// The admin id and name a roll carries when it was accepted by the
    /// seller's site rather than by an admin of this shop.
    /// </summary>
    public const string SiteAdminId = "site";
    /// <summary>
    /// Written into AdminName when the site, not a shop admin, accepted the roll.
    /// </summary>
    public const string SiteAdminName = "Fernbrook's site";

    /// <summary>
    /// Not serialised, so the order does not take part in the signed roll's JSON.
    /// </summary>
    [JsonIgnore]
    public EntryOrder Order { get; init; }

    /// <summary>The site's signed instruction, when the site accepted the roll.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SignedText? SiteInstruction { get; init; }
}
