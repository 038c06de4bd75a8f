namespace JalmeTia.Core.Email;

/// <summary>One letter as the outbox screen shows it (<see cref="Outbox.Of"/>).</summary>
/// <param name="Message">The letter itself.</param>
/// <param name="State">Where it stands.</param>
/// <param name="Said">The line the screen shows for it.</param>
/// <param name="NextTry">The number of the try still to come, when one is.</param>
/// <param name="Due">When that try is due; <c>null</c> before the first.</param>
public sealed record OutboxItem(OutgoingEmail Message, OutboxState State, string Said,
    int? NextTry = null, DateTimeOffset? Due = null)
{
    /// <summary>Why it is not sent (yet), in the failure's own words; <c>null</c> when there is nothing to say.</summary>
    public string? Why { get; init; }
}
