namespace JalmeTia.Data.Issues;

/// <summary>The result of one pass over the queue.</summary>
public sealed record IssueSendPass(int Sent, int Failed, int StillWaiting);
