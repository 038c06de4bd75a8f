/*
 * Card attempts are recorded one at a time and read back together.
 */
using JalmeTia.Core.Payments;

namespace JalmeTia.Data;

public interface ICardAttemptStore
{
    IReadOnlyList<CardAttempt> All();

    void Record(CardAttempt attempt);
}
