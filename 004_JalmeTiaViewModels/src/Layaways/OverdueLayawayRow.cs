using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Layaways;

namespace JalmeTia.ViewModels.Layaways;

/// <summary>
/// One layaway past its pick-up day, as the overdue list shows it: who, how to find them, when they promised
/// to come, how many days past, and what is still owing. Every figure is derived here from
/// a <see cref="Layaway"/>.
/// </summary>
/// <remarks>
/// The "days overdue" figure only means something relative to a day, so the rows are built against a
/// passed-in <c>Today</c>.
/// </remarks>
public sealed record OverdueLayawayRow(Layaway Layaway, DateOnly Today)
{
    /// <summary>The layaway's short reference.</summary>
    public string Code => Layaway.Opened.Code;

    /// <summary>The customer who placed the layaway.</summary>
    public string Customer => Layaway.Opened.Customer.Name;

    /// <summary>Where to ring. Empty when none was taken.</summary>
    public string Phone => Layaway.Opened.Customer.Phone ?? string.Empty;

    /// <summary>The pickup-by date, as cashiers read it — "12 May 2026", invariant so it never changes shape with the machine's locale.</summary>
    public string PickupBy => Layaway.Opened.PickupBy.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// How many days overdue, as a figure.
    /// Kept separate from <see cref="AccessibleName"/> so the grid can show the number while a screen reader
    /// announces the words.
    /// </summary>
    public string Days => Layaway.DaysOverdue(Today).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// What is still owing, or "paid" when nothing is.
    /// </summary>
    public string ToPay => Layaway.Due <= 0m ? "paid" : Money.Format(Layaway.Due);

    /// <summary>
    /// One sentence per row, for a screen reader.
    /// </summary>
    public string AccessibleName => $"{Code}, {Customer}{(Phone.Length == 0 ? string.Empty : ", phone " + Phone)}, pick up by {PickupBy}, {LayawayViewModel.Days(Layaway.DaysOverdue(Today))} past due, " + (Layaway.Due <= 0m ? "paid in full, not collected" : ToPay + " still to pay");
}
