/*
 * Three exceptions for gift-card activation and use, each an InvalidOperationException that
 * carries the card it concerns, so a caller catching one can tell which card it was.
 */
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data;

public sealed class GiftCardActiveException(StoredValueRef card)
    : InvalidOperationException($"{card.Label} is already activated: it was sold as new before, so it is not sold again as new.")
{
    public StoredValueRef Card { get; } = card;
}

public sealed class GiftCardRefusedException(StoredValueRef card, string message) : InvalidOperationException(message)
{
    public StoredValueRef Card { get; } = card ?? throw new ArgumentNullException(nameof(card));
}

/// <summary>
/// The message reads card?.Label, so a null card reaches the ArgumentNullException on Card instead
/// of failing while the message is built; Balance is the amount shown there.
/// </summary>
public sealed class GiftCardChangedException(StoredValueRef card, decimal balance, int seen)
    : InvalidOperationException($"{card?.Label} was used on another register since it was shown here: it holds {JalmeTia.Core.Money.Format(balance)} now.")
{
    public StoredValueRef Card { get; } = card ?? throw new ArgumentNullException(nameof(card));

    public decimal Balance { get; } = balance;

    public int Seen { get; } = seen;
}
