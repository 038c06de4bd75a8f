using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Reporting;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// Shows what the last roll-back back in time set aside on this register, with F2/F3 to turn through the
/// register's set aside; nothing on it counts in any total. The files are written when the roll-back is done;
/// this screen only reads it back, and printing goes through the same report printer as anything else.
/// </summary>
public sealed class RollbackArchiveViewModel : PrintedReportViewModel
{
    private readonly IReadOnlyList<ReportDocument> _archives;
    private int _shown;

    /// <summary>
    /// Opens the screen on the register's set aside, newest first.
    /// </summary>
    /// <param name="services">The register being read and printed on.</param>
    public RollbackArchiveViewModel(RegisterServices services)
        : base(services)
    {
        // With no restore service the list is empty and the screen says nothing was set aside.
        _archives = services.Restore?.ArchiveReports(services.Clock.Now, services.Settings.Station.StationName)
                    ?? Array.Empty<ReportDocument>();
        ShowArchive();
    }

    /// <inheritdoc/>
    public override string Title => "Set aside by a roll-back";

    /// <summary>The set aside is what this register had: its own, not the shop's.</summary>
    protected override bool ShopWide => false;

    /// <inheritdoc/>
    protected override IEnumerable<RailAction> ChoiceActions()
    {
        return
        [
            new RailAction("F2", "Newer roll-back", new RelayCommand(() => Turn(-1), () => _shown > 0))
            {
                Help = "Shows what the roll-back after this one set aside.",
            },
            new RailAction(
                "F3", "Older roll-back", new RelayCommand(() => Turn(1), () => _shown < _archives.Count - 1))
            {
                Help = "Shows what the roll-back before this one set aside.",
            },
        ];
    }

    private void Turn(int by)
    {
        // Clamped so a stray turn never leaves the list; Math.Max keeps the upper bound at 0 for
        // an empty list.
        _shown = Math.Clamp(_shown + by, 0, Math.Max(0, _archives.Count - 1));
        ShowArchive();
        // The F2/F3 can-execute depends on _shown, so the rail has to be refreshed after each
        // turn.
        RefreshActions();
    }

    private void ShowArchive()
    {
        if (_archives.Count == 0)
        {
            Show(
                new ReportDocument(Title, ["Nothing has been set aside: the shop has not been rolled back on this register."]),
                [],
                "Nothing has been set aside.",
                "");
            return;
        }

        // The card prints each thing that was set aside, once: the sale lines, which carry the
        // thing's number and its kind in brackets. The header, item count and closing advice are prose.
        var current = _archives[_shown];
        // A set-aside line ends in ")", holds " (" and does not start with a space; a line such as
        // "1042 (sale)" becomes the figure "1042" with kind "sale".
        var kept = current.Lines.Where(l => l.EndsWith(')') && l.Contains(" (", StringComparison.Ordinal) && l.Length > 0 && l[0] != ' ').ToList();
        var figures = new List<ReportFigure>(kept.Select(c =>
        {
            // LastIndexOf splits at the final bracket, so a number that itself holds " (" stays
            // whole.
            var open = c.LastIndexOf(" (", StringComparison.Ordinal);
            return new ReportFigure(c[..open], c[(open + 2)..^1]);
        }));
        // The position is only said when there is more than one roll-back, e.g. " Roll-back 2 of
        // 3, newest first."
        var where = _archives.Count <= 1
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $" Roll-back {_shown + 1} of {_archives.Count}, newest first.");
        Show(
            current,
            figures,
            current.Lines[1] + ". Nothing here counts in any total now; it is kept exactly as it was. "
            + "Print it (F9) and re-enter what matters." + where,
            "");
    }
}
