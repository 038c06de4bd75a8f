/*
 * Builds the register's layaway lookup and opens the chosen layaway's page from it. Every layaway
 * is read from the book once and sorted by status, then by pick-up-by day. The cashier can filter
 * rows by code, customer name or phone. Each row shows the balance and due day, or that it is paid
 * and ready to complete, with an OVERDUE note and a FLAG for a conflict. A notice counts the
 * past-due layaways, and F9 opens the past-due list.
 */
namespace JalmeTia.ViewModels.Layaways;

using JalmeTia.Core;
using JalmeTia.Core.Layaways;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

/// <summary>The register side of a layaway: the open ones, and each one's foot (take a payment, complete it,
/// cancel it).</summary>
public static class LayawayFlows
    {
/// <summary>Opens the list of layaways; the chosen one opens its foot.</summary>
        public static async Task OpenListAsync(RegisterServices services)
        {
            ArgumentNullException.ThrowIfNull(services);
            // The list is a snapshot taken before the dialog opens, and the filter searches only
            // this snapshot. Statuses sort in the enum's declared order, and pick-up-by day breaks
            // ties.
            var all = services.LayawayBook.All()
                .OrderBy(l => l.Status).ThenBy(l => l.Opened.PickupBy).ToList();
            // Today's business date is fixed once, so the rows and the notice judge overdue
            // against the same day.
            var today = BusinessDate.Today(services.Clock);
            var pastDue = LayawayOverdue.PastDue(all, today);
            // An empty query matches every layaway, and a customer with no phone never matches on
            // phone. For an open layaway with Due at or below 0 the third column reads "paid -
            // ready to complete". Otherwise it reads the formatted balance, then "by", then the
            // day, such as "3 Mar". The row's fifth argument is true for every layaway that is not
            // open.
            var lookup = new LookupViewModel("Layaways (Alt-F1)",
                ("Layaway", "Customer", "Due / status"),
                query => all.Where(l => query.Length == 0
                        || l.Opened.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || l.Opened.Customer.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (l.Opened.Customer.Phone?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)) 
                    .Select(l =>
                        new LookupRow(l,
                            l.Opened.Code,
                            l.Opened.Customer.Name,
                            (l.Status switch
                            {
                                LayawayStatus.Open when l.Due <= 0 =>
                                    "paid - ready to complete" + (l.Overdue(today) ? ", OVERDUE " + LayawayViewModel.Days(l.DaysOverdue(today)) : string.Empty),
                                LayawayStatus.Open => Money.Format(l.Due) + " by " + l.Opened.PickupBy.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)
                                    + (l.Overdue(today) ? " OVERDUE " + LayawayViewModel.Days(l.DaysOverdue(today)) : string.Empty),
                                _ => l.Status.ToString().ToLowerInvariant(),
                            }) + (l.Conflict == null ? string.Empty : " - FLAG"),
                            l.Status != LayawayStatus.Open, string.Empty)),
                string.Empty,
                [
                    new LookupAction("F9", "Past due list", "Opens the layaways past their pick-up-by day, the longest first, to print (F9 there).",
                        _ => services.Dialogs.ShowAsync(new OverdueLayawaysViewModel(services)), false, RailTone.Normal),
                ],
                null)
                {
                    // The wording follows the count: 1 gives "1 layaway is past its pick-up-by
                    // day", and 3 gives "3 layaways are past their pick-up-by day". With none the
                    // notice is empty and is not a warning.
                    Notice = pastDue.Count == 0 ? string.Empty
                        : (pastDue.Count == 1 ? "1 layaway is past its pick-up-by day"
                            : pastDue.Count + " layaways are past their pick-up-by day") + " (OVERDUE below). F9 lists them to print.",
                    NoticeIsWarning = pastDue.Count > 0,
                };
            // The layaway page opens only when the lookup is confirmed and the selected value is a
            // Layaway.
            if (await services.Dialogs.ShowAsync(lookup) && lookup.SelectedValue is Layaway chosen)
                await services.Dialogs.ShowAsync(new LayawayViewModel(services, chosen));
        }
    }
