namespace JalmeTia.Core.Reporting;

using System;
using System.Collections.Generic;

/// <summary>
/// A register and the Z reports taken on it.
///
/// <para><see cref="ZsAfterClose"/> lists the Z reports taken after the close; it is
/// empty unless set.</para>
/// </summary>
public sealed record RegisterDay(
    int Register,
    string StationName,
    IReadOnlyList<ZReportTaken> Zs,
    bool Retired)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null check
    /// when an initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<ZReportTaken> ZsAfterClose { get; init; } =
        Array.Empty<ZReportTaken>();
}

/// <summary>A register by its number and name.</summary>
public sealed record IdleRegister(int Register, string Name);
