using JalmeTia.Core.Issues;

namespace JalmeTia.Data.Issues;

/// Where an issue report goes. When the receiving site gains a second
/// subject namespace this channel is the one place that changes.
public interface IIssueChannel
{
    string Name { get; }

    /// <summary>
    /// Sends a report; ListAsync fetches replies.
    /// </summary>
    Task<IssueDelivery> SendAsync(IssueReport report, CancellationToken cancellationToken = default);

    /// Incoming replies: the register asks for them.
    Task<IssueListResult> ListAsync(CancellationToken cancellationToken = default);
}
