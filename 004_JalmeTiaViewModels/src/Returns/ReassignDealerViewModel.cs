using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using System.Globalization;
using System.Linq;

namespace JalmeTia.ViewModels.Returns
{
    /// <summary>
    /// The inventory is labelled with its owner, and the sticker is wrong -
    /// corrected on the form, where the seller found out. One line, whole:
    /// the mall's sale is not split to move part of a dealer's share. Only
    /// the owner's for now: deleting the wrong one and booking the right one
    /// is what the reassignment replaces.
    /// </summary>
    public sealed partial class ReassignDealerViewModel : DialogViewModel
    {
        private readonly CompletedSale _sale;
        private readonly ReturnableLine _line;
        private readonly IDealerRepository _dealers;
        private readonly DateOnly _today;
        private readonly DayLocks _locks;
        private readonly IReadOnlyList<DateOnly> _returnDays;

        public ReassignDealerViewModel(
            CompletedSale sale, ReturnableLine line, IDealerRepository dealers,
            DateTimeOffset now, DayLocks? locks = null, IReadOnlyList<DateOnly>? returnDays = null)
        {
            ArgumentNullException.ThrowIfNull(sale);
            ArgumentNullException.ThrowIfNull(line);
            ArgumentNullException.ThrowIfNull(dealers);
            _sale = sale;
            _line = line;
            _dealers = dealers;
            // The day the correction is entered, and the day the line lands on
            // unless the seller takes yesterday's - the same call the void and
            // the return make.
            _today = BusinessDate.Of(now);
            // Without locks or returns, no day counts as closed and the wanted day is the only
            // candidate.
            _locks = locks ?? DayLocks.None;
            _returnDays = returnDays ?? [];
        }

        public override string Title => $"Correct the vendor - invoice {_sale.Number}";

        public string LineText =>
            string.Create(CultureInfo.InvariantCulture,
                $"{_line.Line.Description}, {_line.Line.Quantity} @ {Core.Money.Format(_line.Line.UnitPrice)} " +
                $"= {Core.Money.Format(_line.Line.Amount)} - now {_line.DealerCode}");

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ToDealer), nameof(ToDealerName))]
        private string _dealerCode = string.Empty;

        /// <summary>The dealer named, or null - on the file is what this needs,
        /// not what the code is.</summary>
        public Dealer? ToDealer
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DealerCode))
                {
                    return null;
                }
                // The whole dealer file is searched and the code must match exactly one dealer;
                // none or several both give null, so an ambiguous code cannot be accepted.
                var proposed = Dealer.NamedExactly(_dealers.Search(string.Empty), DealerCode);
                return proposed is [var only] ? only : null;
            }
        }

        public string ToDealerName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DealerCode))
                {
                    return string.Empty;
                }
                // A code that is typed but does not resolve to exactly one dealer reads as not on
                // file, while an empty code shows nothing.
                return ToDealer?.Name ?? "not on file";
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LandsOnText))]
        private bool _backdate = true;

        /// <summary>The day the line lands on, said as the seller is about to
        /// say it - including when an end-of-day lock pushes it off the one
        /// asked for.</summary>
        public string LandsOnText
        {
            get
            {
                // Backdate starts true, so the line lands on the sale's own day unless the seller
                // switches it with Alt+B.
                var wanted = Backdate ? _sale.Day : _today;
                var candidates = new List<DateOnly> { wanted };
                // Each return's day is raised to the wanted day, so a return booked earlier adds
                // only the wanted day again; one booked later stays as it is. With a sale on Mon
                // and returns on Sun and Wed, the candidates are Mon, Mon, Wed.
                candidates.AddRange(_returnDays.Select(d => d > wanted ? d : wanted));
                // When every candidate day is open the line lands on the day asked for; if any is
                // locked it moves to the first open day after the latest candidate, so it never
                // lands before a return it is booked against.
                var day = candidates.All(d => !_locks.IsLocked(d))
                    ? wanted
                    : _locks.NextOpen(candidates.Max());
                // The earliest locked candidate is the one named to the seller; with none locked
                // this falls back to the wanted day, which then equals the landing day and the
                // plain wording below is shown.
                var closed = candidates.Order().FirstOrDefault(_locks.IsLocked, wanted);
                // A landing day that differs from the closed one means a lock moved it, so the
                // message says which day was closed and whether it was the sale's, today or a
                // return's.
                return day != closed
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"Lands on {day:ddd dd MMM yyyy}: {closed:ddd dd MMM}, a day it would land on{(closed == (Backdate ? _sale.Day : _today) ? (Backdate ? " (the sale's)" : " (today)") : " (a return's)")}, is closed by End of Day and locked. Alt-B: {(Backdate ? "today" : "the sale's day")} instead.")
                    : Backdate
                        ? string.Create(CultureInfo.InvariantCulture, $"Lands on {_sale.Day:ddd dd MMM yyyy}, the day of the sale - that period's audit is corrected. Alt-B: today instead.")
                        : string.Create(CultureInfo.InvariantCulture, $"Lands on {_today:ddd dd MMM yyyy}, today - the sale's period stays as it was printed. Alt-B: the sale's day instead.");
            }
        }

        [ObservableProperty]
        private string _reason = string.Empty;

        [ObservableProperty]
        private string? _problem;

        protected override string AcceptLabel => "Correct";

        protected override IReadOnlyList<RailAction> BuildActions() =>
        [
            new RailAction("Enter", AcceptLabel, new RelayCommand(Accept), RailTone.Primary),
            new RailAction("Alt+B", "Sale's day / today", new RelayCommand(() => Backdate = !Backdate)),
            new RailAction("Esc", "Cancel", new RelayCommand(Cancel), ShowOnRail: true),
        ];

        protected override bool OnAccepting()
        {
            // The sale correction's own check runs first; the card-number check on the reason only
            // runs when that passes, so at most one problem is shown.
            var problem = SaleCorrection.ReassignProblem(_sale, _line.Line.Id, _line.DealerCode, ToDealer, Reason);
            problem ??= CardNumberFilter.RefusalFor(Reason);
            // Accepting closes the dialog only when no problem is set.
            Problem = problem;
            return Problem is null;
        }

        /// <summary>
        /// Any edit to the code or the reason clears the old problem, so a stale message never
        /// stays up beside new input.
        /// </summary>
        partial void OnDealerCodeChanged(string value) => Problem = null;

        partial void OnReasonChanged(string value) => Problem = null;
    }
}
