using JalmeTia.Core.Email;
using JalmeTia.Data.Email;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The outbox of a register without a database: letters and tries kept only for as long as the process runs.
/// </summary>
public sealed class InMemoryEmailOutbox : IEmailOutbox
{
    private readonly Lock _gate = new();
    private readonly List<OutgoingEmail> _messages = [];
    private readonly List<EmailAttempt> _attempts = [];

    /// <inheritdoc/>
    public void Queue(OutgoingEmail message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (message.Problem() is { } problem) throw new ArgumentException(problem, nameof(message));
        // A letter is listed once by its id, as the database's outbox lists it.
        lock (_gate)
            if (!_messages.Any(m => m.Id == message.Id)) _messages.Add(message);
    }

    /// <inheritdoc/>
    public IReadOnlyList<OutgoingEmail> Messages()
    {
        lock (_gate) return [.. _messages];
    }

    /// <inheritdoc/>
    public IReadOnlyList<EmailAttempt> Attempts()
    {
        lock (_gate) return [.. _attempts];
    }

    /// <inheritdoc/>
    public void Record(EmailAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        lock (_gate) _attempts.Add(attempt);
    }
}
