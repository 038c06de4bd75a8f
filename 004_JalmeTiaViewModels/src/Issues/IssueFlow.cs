/*
 * Runs the issue tray as a loop, building a fresh IssuesViewModel on each pass so the list is
 * current, showing it, and acting on the cashier's choice. A "me too" pick submits an Annoying
 * report with empty text against the chosen item. "New report" opens ReportIssueViewModel, and a
 * cancel or an unsubmitted form goes back to the list. Closing the list or any other choice ends
 * with Nothing and no issue.
 */
using System.Linq;

using JalmeTia.Core.Issues;
using JalmeTia.Data.Issues;

namespace JalmeTia.ViewModels.Issues;

public static class IssueFlow
{
    /// <summary>
    /// Runs the issue tray and returns what the cashier did, with the issue that was queued, if any.
    /// </summary>
    public static async Task<(IssueFlowOutcome Outcome, QueuedIssue? Captured)> RunAsync(RegisterServices services, IssueContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);

        while (true)
        {
            // The blocking message is given only when services.Standing.Current is set; otherwise
            // the tray gets null.
            IssuesViewModel list = new(services.Issues, services.Clock, services.DeveloperOptionsOn,
                services.Standing.Current is null ? null : "This register can't sell, so it sends no report to Vandel. Report it from another register, or call Vandel.");
            if (!await services.Dialogs.ShowAsync(list))
            {
                return (IssueFlowOutcome.Nothing, null);
            }

            switch (list.Choice)
            {
                case IssueListChoice.MeToo:
                    // Both a chosen row and its ItemId are needed; a row with no ItemId ends the
                    // flow with Nothing.
                    if (list.ChosenForMeToo is { } pick && pick.ItemId is { } target)
                    {
                        IssueItem? item = services.Issues.Items.FirstOrDefault(i => i.Id == target);
                        // The kind comes from the current item list, and falls back to the row's
                        // own kind when no item with that Id is found.
                        IssueKind kind = item?.Kind ?? pick.Kind;
                        QueuedIssue them = services.Issues.Submit(ReportIssueViewModel.Build(services, context, kind, IssueSeverity.Annoying, string.Empty, target, pictures: null));
                        return (IssueFlowOutcome.MeToo, them);
                    }
                    return (IssueFlowOutcome.Nothing, null);

                case IssueListChoice.NewReport:
                    ReportIssueViewModel form = new(services, context);
                    if (!await services.Dialogs.ShowAsync(form))
                    {
                        continue; // tapped report and cancelled: back to the list, not all the way out
                    }

                    if (form.Submitted is { } issue)
                    {
                        // The form can itself be a "me too", so the outcome is MeToo whenever it
                        // has a MeTooItem.
                        return (form.MeTooItem is null ? IssueFlowOutcome.NewReport : IssueFlowOutcome.MeToo, issue);
                    }

                    // The form closed without a submitted issue, so the loop shows the list again.
                    continue;

                default:
                    return (IssueFlowOutcome.Nothing, null);
            }
        }
    }
}
