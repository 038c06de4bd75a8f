namespace JalmeTia.ViewModels.Layaways;

using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Layaways;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

/// <summary>The past-due layaways to print: every open layaway whose own pick-up-by day has passed, the
/// longest first. Enter opens the highlighted one.</summary>
public sealed partial class OverdueLayawaysViewModel : PrintedReportViewModel
    {
/// <summary>The past-due layaways, the longest first; set by Refresh.</summary>
        public IReadOnlyList<Layaway> PastDue { get; private set; } = [];

        [ObservableProperty]
        public partial IReadOnlyList<OverdueLayawayRow> Rows { get; private set; } = [];

        /// <summary>
        /// The highlighted row; changing it re-evaluates whether Open can run.
        /// </summary>
        [ObservableProperty] private OverdueLayawayRow? selectedRow;

        /// <summary>Read only any time, even with the change period on - there is nothing to do here but
        /// print, so there is nothing in the way either.</summary>
        protected override string ReadOnlyThen
            => "This list prints as before; no layaway is opened, no payment is taken and nothing is changed from here.";

/// <summary>Every open layaway past its own pick-up-by day, earliest pick-up day first, so the ones
        /// waiting longest lead the list.</summary>
        public OverdueLayawaysViewModel(RegisterServices services)
            : base(services)
        {
            // Open needs a highlighted row, a view still shown, and no print in progress.
            OpenCommand = new AsyncRelayCommand(OpenAsync, () => SelectedRow is not null && !Removed && !IsPrinting);
            Refresh();
        }

        /// <inheritdoc />
        public override string Title => "Layaways past due";

        /// <summary>Opens the highlighted layaway (same as Enter).</summary>
        public IAsyncRelayCommand OpenCommand { get; }

        protected override IEnumerable<RailAction> ChoiceActions() =>
        [
            new RailAction("Enter", "Open", OpenCommand, RailTone.Normal, true, null)
            {
                Help = "Opens the highlighted layaway: take a payment (F2), complete it once paid (F5), or cancel it (F8, admin PIN).",
            },
            new RailAction("Up", "Previous", new RelayCommand(() => Move(-1)), RailTone.Normal, false, null)
            {
                Help = "Highlights the layaway above.",
            },
            new RailAction("Down", "Next", new RelayCommand(() => Move(1)), RailTone.Normal, false, null)
            {
                Help = "Highlights the layaway below.",
            },
        ];

        /// <summary>Recalculates the past-due set (the balances move as payments and refunds are taken),
        /// refreshes the figures and the report; the cursor stays on the layaway it was on when it
        /// is still there.</summary>
        public void Refresh()
        {
            var today = BusinessDate.Today(Services.Clock);
            // Recomputed on each refresh, since payments, completions and cancellations move
            // layaways in or out of past due.
            PastDue = LayawayOverdue.PastDue(Services.LayawayBook.All(), today);
            // The id is kept before Rows is replaced, because the new rows are new objects and a
            // reference match would fail.
            var selected = SelectedRow?.Layaway.Opened.Id;
            Rows = PastDue.Select(l => new OverdueLayawayRow(l, today)).ToImmutableArray();
            // The highlight returns to the same layaway when it is still past due, otherwise falls
            // to the first row, or null when the list is empty.
            SelectedRow = Rows.FirstOrDefault(r => r.Layaway.Opened.Id == selected) ?? Rows.FirstOrDefault();
            List<ReportFigure> figures = [
                new ReportFigure("Past due", PastDue.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), true, string.Empty, FigureTone.Plain),
                new ReportFigure("Still to pay on them", Money.Format(PastDue.Sum(l => Math.Max(0m, l.Due))), false, string.Empty, FigureTone.Plain),
                new ReportFigure("Paid in full, not collected", PastDue.Count(l => l.Due <= 0).ToString(System.Globalization.CultureInfo.InvariantCulture), false, string.Empty, FigureTone.Plain),
                new ReportFigure("The longest", PastDue.Count == 0 ? "-" : LayawayViewModel.Days(PastDue.Max(l => l.DaysOverdue(today))), false, string.Empty, FigureTone.Plain),
            ];
            Show(document: LayawayOverdueReport.Render(PastDue, today, Services.Settings.Store.StoreName, Services.Clock.Now, Services.Settings.Station.StationName),
                figures: figures,
                summary: PastDue.Count == 0 ? "No layaway is past its pick-up-by day."
                    : "Open layaways past their own pick-up-by day, the longest first. "
                        + "Enter opens the highlighted one to take a payment, complete or cancel it; F9 prints the list.");
        }

        private void Move(int by)
        {
            if (Rows.Count == 0)
                return;
            // With no highlight, at is -1, so Down picks the first row and Up clamps to it as
            // well.
            var at = SelectedRow is null ? -1 : Rows.ToList().IndexOf(SelectedRow);
            // Clamping stops at the ends instead of wrapping around.
            SelectedRow = Rows[Math.Clamp(at + by, 0, Rows.Count - 1)];
        }

        /// <summary>Opens the highlighted layaway, then refreshes the list.</summary>
        private async Task OpenAsync()
        {
            var chosen = SelectedRow;
            if (chosen is null || Removed)
                return;
            // The layaway is read from the book again, not taken from the row, so the page opens
            // on its current state.
            await Services.Dialogs.ShowAsync(new LayawayViewModel(Services, Services.LayawayBook.Find(chosen.Layaway.Opened.Id)));
            // Refreshed afterwards because the layaway may have been paid, completed or cancelled
            // and drop off the list.
            Refresh();
        }

        partial void OnSelectedRowChanged(OverdueLayawayRow? value) => OpenCommand.NotifyCanExecuteChanged();
    }
