using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Diagnostics;
 
namespace JalmeTia.Core.Reporting;
 
/// <summary>How a correction shows on a statement. Shared with the viewer, which wraps the
/// wording where it stops fitting; anyone else showing a correction calls
/// this without having to know how it is worded.</summary>
public static class CorrectionNotes
{
    /// <summary>The correction written out: what it moved, or what a detail was before.</summary>
    public static string For(SaleCorrection correction)
    {
        ArgumentNullException.ThrowIfNull(correction);
 
        // Every kind other than ReassignDealer is worded as a detail with its earlier value.
        var what = correction.Kind switch
        {
            CorrectionKind.ReassignDealer => $"moved from {correction.FromDealer} to {correction.ToDealer}"
                + (correction.IsBackdated ? ", counted on the sale's day" : string.Empty),
            _ => $"{SaleCorrection.Name(correction.Detail)} was "
                + (string.IsNullOrWhiteSpace(correction.FromText) ? "blank" : $"\"{correction.FromText}\"")
        };
 
        // A blank reason adds nothing; otherwise it is trimmed and set after a dash.
        var reason = string.IsNullOrWhiteSpace(correction.Reason) ? string.Empty : $" - {correction.Reason.Trim()}";
 
        // The day is "dd MMM" in the invariant culture, so month names read the same on every
        // machine.
        return Problems.Scrub($"corrected {correction.RecordedOn.ToString("dd MMM", CultureInfo.InvariantCulture)}: {what}{correction.MadeBy}{reason}");
    }
 
    /// <summary>The corrections under a void, each wrapped to the width.</summary>
    public static IEnumerable<string> Lines(IEnumerable<SaleCorrection> corrections, int indent, int width)
    {
        ArgumentNullException.ThrowIfNull(corrections);
 
        // Oldest first, the order they were made in.
        return corrections.OrderBy(c => c.RecordedAt).SelectMany(c => Wrap(For(c), indent, width));
    }
 
    /// <summary>How many corrections print under a void: "includes 1 correction", "includes 2 corrections".</summary>
    public static string Includes(int count) => count == 1
        ? "includes 1 correction"
        : $"includes {count.ToString(CultureInfo.InvariantCulture)} corrections";
 
    /// <summary>A line, wrapped at <paramref name="width"/>, indented so the carried-over lines sit
    /// under its first one.</summary>
    public static IEnumerable<string> Wrap(string text, int indent, int width)
    {
        ArgumentNullException.ThrowIfNull(text);
 
        // Room never drops below 20 characters, so a deep indent or narrow width still leaves a
        // usable line.
        var room = Math.Max(20, width - indent);
        var pad = new string(' ', indent);
        var line = new System.Text.StringBuilder();
 
        // Splitting with RemoveEmptyEntries folds runs of spaces into one; empty or all-space text
        // yields no lines.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than the room is cut to fit, and the cut-off rest is not printed.
            var piece = word.Length > room ? word[..room] : word;
            // The 1 counts the joining space, so with room 20 a 15-character line takes a word of
            // up to 4 more.
            if (line.Length > 0 && line.Length + 1 + piece.Length > room)
            {
                yield return pad + line.ToString();
                line.Clear();
            }
            line.Append(line.Length > 0 ? " " : string.Empty).Append(piece);
        }
 
        if (line.Length > 0) yield return pad + line.ToString();
    }
}
