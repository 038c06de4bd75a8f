namespace JalmeTia.ViewModels.Sync;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core.Sync;

/// <summary>What the network says about keeping every register's sales unchanged, worded for the
/// window and the status bar. Held apart from <see cref="JalmeTia.Core.Sync.ShopCoverage"/>: that
/// says what IS true; this says what to SHOW.</summary>
public static class SyncStatus
{
    /// <summary>The status-bar line: the update this register needs, else the one another register
    /// needs, else nothing.</summary>
    public static string StatusBar(ShopCoverage coverage)
    {
        // An update this register needs is shown before one another register needs. With neither,
        // the status bar gets an empty string.
        ArgumentNullException.ThrowIfNull(coverage);
        return coverage.UpdateNeeded ?? coverage.OtherNeedsUpdate ?? string.Empty;
    }

    /// <summary>Every status line, in order: the roll-backs and what they refused, each other
    /// register's progress in register order, what is still unread or needs an update, and last the
    /// update another register needs.</summary>
    public static IReadOnlyList<StatusLine> Lines(ShopCoverage coverage, GenerationState? generations = null)
    {
        ArgumentNullException.ThrowIfNull(coverage);
        List<StatusLine> lines = [];

        // The roll-backs at the top, and a count of what was refused because of one after them.
        if (generations is not null)
        {
            // A roll-back line counts as a caution when it reports something refused or asks to
            // finish or park.
            lines.AddRange(generations.Lines.Select(l => new StatusLine(l, l.Contains("refused", StringComparison.Ordinal) || l.Contains("finish or park", StringComparison.Ordinal),
                StatusKind.RollBacks, l.TrimEnd('.'))));
            if (generations.Refused > 0)
            {
                lines.Add(new StatusLine(string.Create(CultureInfo.InvariantCulture,
                    $"{generations.Refused} {(generations.Refused == 1 ? "sale or change" : "sales and changes")} " +
                    $"from before a roll-back arrived later and {(generations.Refused == 1 ? "was" : "were")} refused: set " +
                    $"aside with the rest (F11, Reports, X)."), true, StatusKind.Other, null));
            }
        }

        // One register at a time, in register order, each worded as if it were the only other one.
        foreach (RegisterProgress register in coverage.Others.OrderBy(r => r.Register))
        {
            // Each register is worded alone: the unread count and newer registers are zeroed here
            // so they aren't repeated under every register. They are reported once, below.
            ShopCoverage just = coverage with { Others = [register], UnreadEntries = 0, NewerRegisters = [] };
            // A register not yet heard from, or gone quiet, is a caution.
            lines.AddRange(just.Lines().Select(l => new StatusLine(l, !register.Through.HasValue || coverage.Quiet(register),
                StatusKind.Includes, IncludesValue(l))));
        }

        if (coverage.UnreadEntries > 0 || coverage.UpdateNeeded is not null)
        {
            // With Others emptied, Lines() yields only the shop-wide unread and update wording,
            // once.
            lines.AddRange((coverage with { Others = [] }).Lines().Select(l => new StatusLine(l, Warning: true, StatusKind.Other, null)));
        }

        // Last of all: the update another register needs.
        if (coverage.OtherNeedsUpdate is { } word)
        {
            lines.Add(new StatusLine(word, Warning: true, StatusKind.Other, null));
        }

        return lines;
    }

    /// <summary>The coverage without the registers gone on site. Null in, null out.</summary>
    public static ShopCoverage? Without(ShopCoverage? coverage, IReadOnlySet<int> goneOnSite)
    {
        ArgumentNullException.ThrowIfNull(goneOnSite);
        // An empty set returns the same coverage instance, with no copy made.
        return coverage is not null && goneOnSite.Count > 0
            ? coverage with { Others = [.. coverage.Others.Where(o => !goneOnSite.Contains(o.Register))] }
            : coverage;
    }

    /// <summary>A line without its closing full stop and its leading "Includes ".</summary>
    private static string IncludesValue(string line)
    {
        string value = line.TrimEnd('.');
        // For example, "Includes sales through 14:02." becomes "sales through 14:02".
        return value.StartsWith("Includes ", StringComparison.Ordinal) ? value["Includes ".Length..] : value;
    }
}
