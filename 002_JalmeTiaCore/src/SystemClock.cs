namespace JalmeTia.Core;

/// <summary>The computer's own clock, in its own time zone.</summary>
public sealed class SystemClock : IClock
{
    /// <inheritdoc/>
    public DateTimeOffset Now => DateTimeOffset.Now;
}
