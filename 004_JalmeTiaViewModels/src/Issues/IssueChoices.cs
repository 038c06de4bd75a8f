/*
 * Two enums that share NewReport and MeToo; their empty member has a different name in each.
 */
namespace JalmeTia.ViewModels.Issues;

public enum IssueFlowOutcome { Nothing, NewReport, MeToo }

public enum IssueListChoice { None, NewReport, MeToo }
