/*
 * Keeps security events in a list in memory, appending each recorded event in arrival order and
 * exposing that same list read-only.
 */
namespace JalmeTia.Core.Security;

public sealed record SecurityEvent(DateTimeOffset At, string Station, string What);

/// <summary>A security log kept in memory.</summary>
public sealed class InMemorySecurityLog : ISecurityLog
{
    private readonly List<SecurityEvent> _events = new();
    public IReadOnlyList<SecurityEvent> Events => _events;
    public void Record(SecurityEvent securityEvent)
    {
        // A null event throws here, so the list holds only non-null events.
        ArgumentNullException.ThrowIfNull(securityEvent);
        _events.Add(securityEvent);
    }
}
