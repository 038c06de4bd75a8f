namespace JalmeTia.ViewModels.Sync;

using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.Sync;

/// <summary>What the links to the other registers say, worded for the window and the status bar. Held
/// apart from <see cref="PeerLinkStatus"/>: that says what IS true; this says what to SHOW.</summary>
public static class LinkStatusLines
{
    /// <summary>The status-bar line: what was said when a computer was last let in, else each link in
    /// register order; nothing for a register that runs alone.</summary>
    public static string StatusBar(IReadOnlyList<PeerLinkStatus> links, bool onlyRegister, string? notice)
    {
        ArgumentNullException.ThrowIfNull(links);
        if (notice is { Length: > 0 }) return notice;
        return onlyRegister ? string.Empty : string.Join("; ", links.OrderBy(l => l.Register).Select(l => l.Describe()));
    }

    /// <summary>Whether any link works in one direction only.</summary>
    public static bool AnyProblem(IReadOnlyList<PeerLinkStatus> links)
    {
        ArgumentNullException.ThrowIfNull(links);
        return links.Any(l => l.IsProblem);
    }

    /// <summary>Whether every other register is reached now; true when there is none.</summary>
    public static bool AllReached(IReadOnlyList<PeerLinkStatus> links)
    {
        ArgumentNullException.ThrowIfNull(links);
        return links.All(l => l.Connected);
    }

    /// <summary>What is wrong with the links, one sentence each; none with no network.</summary>
    public static IReadOnlyList<string> Problems(IReadOnlyList<PeerLinkStatus>? links) =>
        links is null ? [] : [.. links.Where(l => l.IsProblem).OrderBy(l => l.Register).Select(l => l.Describe())];

    /// <summary>The Connected to rows of the status report: each register reached, by its name, and a
    /// warning for each one not reached, reached one way only or not syncing. None with no network or
    /// for a register that runs alone.</summary>
    public static IReadOnlyList<StatusLine> Lines(IReadOnlyList<PeerLinkStatus>? links, bool onlyRegister)
    {
        if (links is null || onlyRegister) return [];
        return [.. links.OrderBy(l => l.Register).Select(l =>
            l.Connected && !l.IsProblem && l.NotSyncing is not { Length: > 0 }
                ? new StatusLine(l.Describe(), false, StatusKind.Connection, l.Label)
                : new StatusLine(l.Describe(), true, StatusKind.Connection))];
    }

    /// <summary>The links without the registers gone on site.</summary>
    public static IReadOnlyList<PeerLinkStatus> Without(IReadOnlyList<PeerLinkStatus> links, IReadOnlySet<int> goneOnSite)
    {
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(goneOnSite);
        return goneOnSite.Count == 0 ? links : [.. links.Where(l => !goneOnSite.Contains(l.Register))];
    }
}
