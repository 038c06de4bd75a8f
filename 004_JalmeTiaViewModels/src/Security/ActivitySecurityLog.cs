using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;

namespace JalmeTia.ViewModels.Security;

/// <summary>Turns every security event into a line in the activity log, then
/// passes it on to the inner security log, if any.</summary>
public sealed class ActivitySecurityLog(ActivityLog activity, ISecurityLog? inner) : ISecurityLog
{
    /// <summary>The activity source security events are written under.</summary>
    public const string Source = "Security";

    public ISecurityLog? Inner { get; } = inner;

    public void Record(SecurityEvent securityEvent)
    {
        ArgumentNullException.ThrowIfNull(securityEvent);
        // Written to the activity log before forwarding; if the activity write throws, the inner
        // log never receives the event.
        activity.Write(Source, securityEvent.What);
        Inner?.Record(securityEvent);
    }
}
