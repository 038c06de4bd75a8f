namespace JalmeTia.Core.Update;

/// <summary>A process as this computer lists it.</summary>
/// <param name="Id">Its process id.</param>
/// <param name="Path">The program file it runs; <c>null</c> when it is not running or the file cannot be read.</param>
/// <param name="StartedAt">When it started, when that can be read.</param>
public sealed record RunningProcess(int Id, string? Path, DateTimeOffset? StartedAt);
