using System.Globalization;
using JalmeTia.Core.Payments;

namespace JalmeTia.ViewModels.Settings;

/// <summary>One row of the register list in settings. Column text and the accessibility name are
/// composed here, once.</summary>
public sealed record RegisterRow(
    int Number,
    string Name,
    bool OutOfUse,
    string Added,
    string ReplacedBy,
    string LastHeard,
    bool IsThis,
    bool GoneOnSite = false)
{
    /// <summary>The status text for a register marked out of use on the site.</summary>
    public const string TakenOutOnSite = "Out of use (GT's site)";

    /// <summary>The status column's text.</summary>
    public string Status => OutOfUse ? "Out of use" : GoneOnSite ? TakenOutOnSite : "In use";

    /// <summary>This register cannot take itself out of use.</summary>
    public bool CanRetire => !IsThis && (InUse || GoneOnSite);

    /// <summary>The Number column's own text: "{n} (this register)" for this register, the plain
    /// number otherwise.</summary>
    public string NumberText =>
        IsThis ? Number.ToString(CultureInfo.InvariantCulture) + " (this register)" : Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>True while the register is neither out of use here nor marked out of use on the site.</summary>
    public bool InUse => !OutOfUse && !GoneOnSite;

    /// <summary>The whole row announced once.</summary>
    public string AccessibleName =>
        $"Register {NumberText}, {Name}, {Status}, added {Added}"
        + (ReplacedBy.Length > 0 ? ", replaced by " + ReplacedBy : string.Empty)
        + ", last heard " + LastHeard;
}
