namespace JalmeTia.Sync.Protocol;

/// <summary>The string values carried in the "type" property of a <see cref="Message"/>.</summary>
public static class MessageTypes
{
    /// <summary>
    /// Peers compare these strings exactly, so renaming a value stops machines running different
    /// builds from understanding each other's messages.
    /// </summary>
    public const string Hello = "hello";
    public const string Entries = "entries";
    public const string Count = "count";
    public const string Admit = "admit";
    public const string Heartbeat = "heartbeat";
    public const string Nudge = "nudge";
    public const string Lease = "lease";
    public const string Hold = "hold";
    public const string Push = "push";
    public const string CompanyKey = "company-key";

    /// <summary>
    /// Carries the company's licence key from a running node to a starting one.
    /// </summary>
    public const string Licence = "licence";
}
