/*
 * Throws when a check register refuses a set of entries. A refusal about a check number, in a book
 * that has a next number, throws CheckNumberUsedException carrying the number, book and next; any
 * other refusal throws a plain InvalidOperationException.
 */
using JalmeTia.Core.Checks;

namespace JalmeTia.Data;

/// <summary>
/// Derives from InvalidOperationException, so code catching that still catches it.
/// </summary>
public sealed class CheckNumberUsedException(long number, Guid book, long next, string message) : InvalidOperationException(message)
{
    public long Number { get; } = number;

    public Guid Book { get; } = book;

    public long Next { get; } = next;
}

public static class CheckWriteCheck
{
    public static void Refuse(CheckRegister register, IReadOnlyList<CheckEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(entries);
        // No refusal means nothing to throw.
        if (register.Refusal(entries) is not (var reason, var refused, var number))
        {
            return;
        }

        // When the book has no next number, the plain exception below is thrown even for a number
        // refusal.
        if (number && register.InBook(refused.BookId).Next is { } next)
        {
            throw new CheckNumberUsedException(refused.Number, refused.BookId, next, reason);
        }

        throw new InvalidOperationException(reason);
    }
}
