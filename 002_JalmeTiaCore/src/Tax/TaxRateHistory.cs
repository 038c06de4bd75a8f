/*
 * Turns saved tax setups into a history of effective rate changes and a per-state summary. Changes
 * walks saves oldest first, comparing each with the save before it, and records a change for the
 * first save, for any change of profile, location or zone, or for a newly adopted profile stamp.
 * LastChangedByState then reduces that list to the latest change per state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalmeTia.Core.Tax;

/// <summary>Per-state report lines built from machine-local saved-setup history.</summary>
public static class TaxRateHistory {
    /// <summary>Collapses saves into effective state-rate changes, oldest first.</summary>
    public static IReadOnlyList<TaxRateChange> Changes(IEnumerable<TaxSettingsSaved> saves, TaxProfileCatalog? catalog = null) {
        ArgumentNullException.ThrowIfNull(saves);
        var changes = new List<TaxRateChange>();
        TaxSettings? previous = null;
        foreach (TaxSettingsSaved save in saves.OrderBy(s => s.At)) {
            // A stamp counts as adopted only if this save has one and the previous save had no
            // stamp or a stamp for a different profile, so re-saving the same stamped profile adds
            // no file note.
            TaxProfileStamp? adopted = save.Tax.Stamp is { } s && (previous?.Stamp is not { } p || p.Profile != s.Profile) ? s : null;
            // The first save always yields a change, with null in place of the earlier rate words.
            if (previous is null || !SameRate(previous, save.Tax) || adopted is not null) {
                TaxSetup setup = TaxSetup.Resolve(save.Tax, catalog);
                changes.Add(new TaxRateChange(save.At, save.Register, setup.Profile.Name, previous is null ? null : Words(TaxSetup.Resolve(previous, catalog)), Words(setup), adopted is null ? null : FileWords(adopted)));
            }
            // Keeps the raw settings rather than the resolved setup, so the next comparison works
            // on ids.
            previous = save.Tax;
        }
        return changes;
    }

    /// <summary>One plain line per state, most recently changed state first.</summary>
    public static IReadOnlyList<string> LastChangedByState(IReadOnlyList<TaxRateChange> changes) {
        ArgumentNullException.ThrowIfNull(changes);
        var lines = new List<string>();
        // Grouping by State is ordinal, so states differing only in case stay separate; times are
        // shown in local time with invariant month and day names.
        lines.AddRange(changes
            .GroupBy(c => c.State, StringComparer.Ordinal)
            .Select(g => g.MaxBy(c => c.At)!)
            .OrderByDescending(c => c.At)
            .Select(c => string.Create(CultureInfo.InvariantCulture, $"{c.State} - last changed {c.At.ToLocalTime():ddd d MMM yyyy h:mm tt}, register {c.Register}")));
        return lines.AsReadOnly();
    }

    /// <summary>
    /// Ids are compared ignoring case, so a save that only changes an id's casing is not a rate
    /// change.
    /// </summary>
    private static bool SameRate(TaxSettings a, TaxSettings b) => string.Equals(a.ProfileId, b.ProfileId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.LocationId, b.LocationId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.ZoneId, b.ZoneId, StringComparison.OrdinalIgnoreCase);

    private static string FileWords(TaxProfileStamp stamp) {
        // A stamp whose file cannot be read still gets a sentence, using the generic phrase.
        string file = stamp.Read is { } p ? $"the {p.Name} tax file{TaxProfileStamp.Checked(p)}" : "a tax file this program cannot read";
        return stamp.Reason switch {
            TaxStampReason.FromUpdate => $"a program update's newer file, {file}, applied by {stamp.By}",
            TaxStampReason.SetUp => $"{file} stamped at the shop's set-up",
            TaxStampReason.FirstStamp => $"{file} in use stamped by {stamp.By}",
            _ => $"{file} stamped by {stamp.By}",
        };
    }

    /// <summary>
    /// With "0.###", 7.250 shows as 7.25 and 6 as 6.
    /// </summary>
    private static string Words(TaxSetup setup) =>
        $"{setup.Profile.Name}, {setup.LocationName}: {setup.LocationRatePercent.ToString("0.###", CultureInfo.InvariantCulture)}%";
}
