namespace JalmeTia.Data.Sqlite;

/// <summary>What applying entries received from another register did.</summary>
/// <param name="Applied">Entries stored and counted here.</param>
/// <param name="AlreadyHad">Entries this register held already, or had refused already.</param>
public sealed record ApplyResult(int Applied, int AlreadyHad)
{
    /// <summary>What was refused and will never be taken here, with why.</summary>
    public IReadOnlyList<RefusedEntry> RefusedForGood { get; init; } = Array.Empty<RefusedEntry>();

    /// <summary>The refused entries themselves, kept in their generation's archive.</summary>
    public IReadOnlyList<LogEntry> Refused => [.. RefusedForGood.Select(r => r.Entry)];

    /// <summary>Entries set aside untouched: their author is not one this register can vouch for yet.</summary>
    public IReadOnlyList<LogEntry> Untrusted { get; init; } = Array.Empty<LogEntry>();

    /// <summary>Sales held because another sale already has their invoice number.</summary>
    public IReadOnlyList<RefusedEntry> InvoicesTwice { get; init; } = Array.Empty<RefusedEntry>();

    /// <summary>Register numbers that arrived under a second computer's key.</summary>
    public IReadOnlyList<NumberCollision> Collisions { get; init; } = Array.Empty<NumberCollision>();

    /// <summary>Entries whose place in the log's order jumped far ahead.</summary>
    public IReadOnlyList<LamportJump> LamportJumps { get; init; } = Array.Empty<LamportJump>();

    /// <summary>Entries of a newer generation, waiting until this register follows its roll-back.</summary>
    public int Deferred { get; init; }

    /// <summary>The flag of the roll-back this register is to follow, when one arrived.</summary>
    public LogEntry? RestoreFlag { get; init; }
}
