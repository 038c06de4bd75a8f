using System.Globalization;

namespace JalmeTia.Core.Site;

/// <summary>Another register of the shop runs a newer version than this one: which register, its
/// version, and this one's.</summary>
public sealed record VersionBehind(int Register, string Theirs, string Ours)
{
    /// <summary>Why this register stopped selling, said plainly.</summary>
    public string Describe() =>
        $"Register {Register.ToString(CultureInfo.InvariantCulture)} runs {Theirs}, and this register {Ours}. It can look things up and print reports, "
        + $"but it can't sell until it runs {Theirs} too: the registers of a shop run one version.";
}
