namespace JalmeTia.Data.Issues;

/// An issue channel that can be told to act as if it were offline.
public interface ISimulatedIssueChannel : IIssueChannel
{
    /// <summary>
    /// While true, the channel acts as if it were offline.
    /// </summary>
    bool Offline { get; set; }
}
