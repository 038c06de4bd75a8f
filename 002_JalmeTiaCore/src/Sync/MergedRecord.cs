using System;
using System.Collections.Generic;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Sync;

/// <summary>
/// The result of reassembling diverged entry histories into one record: identity
/// (<see cref="MergedRecord.Head"/>), position (HeadOrder), content
/// (<see cref="MergedRecord.Merged"/>), the versions merged (Frontier) and any clashes found.
/// </summary>
public sealed record MergedRecord(
    Guid Head,
    EntryOrder HeadOrder,
    string Merged,
    IReadOnlyList<Guid> Frontier,
    IReadOnlyList<MergeClash> Clashes)
{
    /// <summary>
    /// The version this merged record commits as: <see cref="RecordMerge.VersionOf"/>
    /// applied to the Frontier. Pure recomputation, done on every read.
    /// </summary>
    public Guid Version => RecordMerge.VersionOf(Frontier);
}
