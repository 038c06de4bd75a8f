namespace JalmeTia.ViewModels.Issues;

/// <summary>
/// Where the cashier was, captured when they opened the issue tray.
/// </summary>
public sealed record IssueContext(string Screen, string? OpenInvoice)
{
    /// <summary>
    /// A context with no open invoice, for screens where nothing is being rung up.
    /// </summary>
    public static IssueContext Idle(string screen) => new(screen, null);
}
