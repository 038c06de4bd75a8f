namespace JalmeTia.Core.Email;

/// <summary>
/// One letter in the outbox, as it was queued: which account sends it, to whom, what it says, what
/// it is filed under, and who queued it where and when. The letter is never changed once queued;
/// sending it again queues a copy.
/// </summary>
/// <param name="Id">The letter's own id; every try of it carries the same one.</param>
/// <param name="AccountId">The <see cref="MailAccount"/> it goes out from.</param>
/// <param name="To">The address it is sent to.</param>
/// <param name="About">The key it is filed under, for instance <c>statement:VEN00123</c>.</param>
/// <param name="QueuedBy">The person who queued it, by name.</param>
/// <param name="Register">The register it was queued on.</param>
public sealed record OutgoingEmail(Guid Id, Guid AccountId, string To, string Subject, string Body,
    string About, string QueuedBy, int Register, DateTimeOffset QueuedAt)
{
    /// <summary>The files it carries, none for a plain note.</summary>
    public IReadOnlyList<EmailAttachment> Attachments { get; init; } = Array.Empty<EmailAttachment>();

    /// <summary>The key a vendor's own statement is filed under: <c>statement:</c> and the vendor's code.</summary>
    public static string Statement(string dealerCode) => "statement:" + Sales.Dealer.NormaliseCode(dealerCode);

    /// <summary>Why this letter cannot be queued, or <c>null</c> when it can.</summary>
    public string? Problem()
    {
        if (!EmailAddress.LooksRight(To))
            return "\"" + To + "\" is not an email address.";
        if (string.IsNullOrWhiteSpace(Subject))
            return "An email needs a subject.";
        return EmailAttachment.Problem(Attachments);
    }
}
