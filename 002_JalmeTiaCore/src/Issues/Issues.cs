/*
 * Enumerations for sorting a reported issue by kind, severity and status.
 */
namespace JalmeTia.Core.Issues;

public enum IssueKind
{
    Problem,
    Idea
}

public enum IssueSeverity
{
    NotSaid,
    Annoying,
    BlockingASale
}

public enum IssueStatus
{
    Open,
    Acknowledged,
    Resolved,
    WontFix
}
