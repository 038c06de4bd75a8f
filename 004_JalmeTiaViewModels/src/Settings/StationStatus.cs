using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One row as the quick-status screen shows it: a label and a value, both plain text. The
/// accessible name is the label joined to the value.
/// </summary>
public sealed record StatusRow(string Label, string Value)
{
    public string AccessibleName => Label + ": " + Value;
}

/// <summary>
/// What the quick-status screen shows for a station: the operator layer's report, arranged for the screen.
/// </summary>
public static class StationStatus
{
    /// <summary>The labels an operator reads a post's status under, in the order they are shown.</summary>
    public static IReadOnlyList<(StatusKind Kind, string Name)> Labels { get; } =
    [
        (StatusKind.Role, "Role"),
        (StatusKind.Connection, "Connected to"),
        (StatusKind.Clock, "Clock"),
        (StatusKind.Keys, "Keys"),
        (StatusKind.Includes, "Includes"),
        (StatusKind.RollBacks, "Roll-backs"),
        (StatusKind.Licence, "Licence"),
        (StatusKind.Program, "Program"),
        (StatusKind.Other, "Other"),
    ];

    /// <summary>
    /// Arrange a report's lines for the screen, in one pass. A warning leads the screen on its own
    /// and a working line is never both beside its own row and in the warnings, so the two sets
    /// never say a thing twice.
    /// </summary>
    public static (IReadOnlyList<StatusRow> Rows, IReadOnlyList<string> Warnings) Arrange(IReadOnlyList<StatusLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var rows = new List<StatusRow>();
        foreach (var (kind, label) in Labels)
        {
            // A kind missing from Labels never gets a row, and a kind with no working lines gets
            // none either, except Connection.
            var ofKind = lines.Where(l => l.Kind == kind).ToList();
            var working = ofKind.Where(l => !l.Warning).Select(l => l.RowValue).ToList();
            if (working.Count > 0)
            {
                // Several working lines of one kind share a row, joined in report order: "A" and
                // "B" give "A; B".
                rows.Add(new StatusRow(label, string.Join("; ", working)));
            }
            else if (kind == StatusKind.Connection && ofKind.Count > 0)
            {
                // When the only connection lines are warnings, the row still shows, saying nobody.
                rows.Add(new StatusRow(label, "nobody"));
            }
        }
        // Warnings keep the report's own order and full text, not the label order; a warning of a
        // kind with no label entry still appears here, while its working lines would show in no
        // row.
        return (rows, [.. lines.Where(l => l.Warning).Select(l => l.Text)]);
    }

    /// <summary>
    /// What the Registers line of the screen says. A register counts as in use only if it is not
    /// out of use and not among those gone on the site; the register list is never changed here.
    /// </summary>
    public static string RegistersLine(RegisterList list, IReadOnlyCollection<int> goneOnSite)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(goneOnSite);
        // A gone station that is already out of use is not counted twice, since the two tests
        // share one count.
        var inUse = list.Records.Count(r => !r.IsOutOfUse && !goneOnSite.Contains(r.Station));
        // Everything not counted in use is out of use, including a register gone on the site but
        // not marked out of use: five records, one out of use and one gone, give "3 in use, 2 out
        // of use".
        var outOfUse = list.Records.Count - inUse;
        // Invariant so the counts read the same whatever the till's culture.
        return FormattableString.Invariant($"Registers: {inUse} in use, {outOfUse} out of use - Settings > Registers.");
    }

    /// <summary>
    /// The line shown when a register was taken out of use on the site but is still on this
    /// machine's list.
    /// </summary>
    public static string GoneOnSiteLine(SiteRetirement retired)
    {
        ArgumentNullException.ThrowIfNull(retired);
        return retired.Label +
               " was taken out of use on GALBERIX's site. It should drop off the list at the next check-in; " +
               "if it is still here, take it out of use now: Settings > Registers, Alt+R.";
    }
}
