/*
 * Keeps card attempts in memory behind a lock and rejects any attempt that reports a problem.
 * Refuse throws when the card attempts held for a sale by another register yield a refusal.
 */
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data;

public sealed class InMemoryCardAttemptStore : ICardAttemptStore
{
    private readonly Lock _gate = new();
    private readonly List<CardAttempt> _all = [];

    public IReadOnlyList<CardAttempt> All()
    {
        lock (_gate)
        {
            // Copies under the lock, so callers can read the copy while others record.
            return _all.ToArray();
        }
    }

    public void Record(CardAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        var problem = attempt.Problem;
        if (problem is not null)
        {
            // An attempt with a problem is never stored.
            throw new ArgumentException(problem, nameof(attempt));
        }

        lock (_gate)
        {
            _all.Add(attempt);
        }
    }
}

public static class CardAttemptWriteCheck
{
    public static void Refuse(InvoiceNumber sale, int register, IEnumerable<CardAttempt> records)
    {
        var refusal = CardAttempts.Refusal(CardAttempts.HeldElsewhere(records, sale, register));
        if (refusal is not null)
        {
            // A null refusal means the write goes ahead.
            throw new InvalidOperationException(refusal);
        }
    }
}
