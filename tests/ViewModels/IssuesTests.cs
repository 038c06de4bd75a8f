/*
 * Builds an issue report from the idle sale screen, submits it to the register's issue service,
 * and checks that the issues list shows it as a waiting row labelled Problem.
 */
using JalmeTia.Core.Issues;
using JalmeTia.ViewModels.Issues;

namespace JalmeTia.Tests.ViewModels;

public sealed class IssuesTests
{
    [Fact]
    public void A_report_saved_here_shows_on_the_list_as_waiting_to_be_sent()
    {
        var s = DialogScript.Register(new DialogScript());
        s.Issues.Submit(ReportIssueViewModel.Build(s, IssueContext.Idle("Sale"), IssueKind.Problem,
            IssueSeverity.BlockingASale, "The drawer sticks", meTooOf: null));

        // The row with no ItemId is taken as the one just submitted; Single fails if there is none
        // or more than one.
        var row = new IssuesViewModel(s.Issues, s.Clock).Rows.Single(r => r.ItemId is null);

        Assert.True(row.IsWaiting);
        Assert.Equal("Problem", row.KindText);
    }
}
