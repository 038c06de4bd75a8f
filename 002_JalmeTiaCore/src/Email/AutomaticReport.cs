namespace JalmeTia.Core.Email;

/// <summary>
/// One report sent automatically: whether it is sent, who it goes to and, for a report that counts
/// from a given day, the day to start from.
/// </summary>
public sealed record AutomaticReport
{
    /// <summary>Off until it is turned on.</summary>
    public bool On { get; init; }

    /// <summary>
    /// What is wrong with the addressing of a report that is on (<c>null</c> when nothing is, or when
    /// it is off): a report set to be sent with no one to send it to would quietly do nothing.
    /// </summary>
    public string? Problem(string name)
    {
        // A report that is off is never faulted, so stale addresses on it do not block saving.
        if (!On)
            return null;
        // The list is joined and parsed again so that a saved setting passes exactly the checks
        // the address box applies. An empty list gives the "Type an email address" problem.
        ReportRecipients.Parse(ReportRecipients.Join(To), out string? problem);
        return problem is null ? null : name + ": " + problem;
    }

    /// <summary>Who it is sent to.</summary>
    public IReadOnlyList<string> To { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The first day counted: a sale whose date is on or after it is in, every other sale is not.
    /// <c>null</c> when it has never been set.
    /// </summary>
    public DateOnly? Since { get; init; }
}
