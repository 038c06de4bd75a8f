using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data;

/// <summary>Keeps a gift-card write from going through a register that is running behind: a card whose
/// ledger has moved since the screen showed it is refused before the sale is saved.</summary>
public static class GiftCardWriteCheck
{
    /// <summary>Whether a sale may go through, and what its loads have to add back up to.</summary>
    /// <param name="sale">The sale to be saved.</param>
    /// <param name="moves">The ledger as it stands on disk.</param>
    /// <param name="limits">The tills' shared limits for these cards, when there is one: a sale refuses a
    /// load whose amount the site's limits do not allow.</param>
    /// <remarks><para>A card sold as new may not already be activated on the ledger. A card that is
    /// reloaded may not pay for its own load, has to be on record here, and has to carry the same number of
    /// moves the screen saw; any card turning away drops the whole sale.</para>
    /// <para>The returned dictionary gives, for each reloaded card, its balance on the ledger plus the
    /// amount this load adds.</para>
    /// <para>A void returns the value its loads added: each card has to still hold the whole of it, or the
    /// void is refused. A void returns an empty dictionary.</para></remarks>
    /// <exception cref="GiftCardRefusedException">A load the limits refuse, a card paying for its own load,
    /// a card not on record, or a void whose card has been spent from.</exception>
    /// <exception cref="GiftCardActiveException">A card sold as new is already activated on the
    /// ledger.</exception>
    /// <exception cref="GiftCardChangedException">The moves on a card are not the ones the screen saw:
    /// something has moved the card on another register since.</exception>
    public static IReadOnlyDictionary<string, decimal> Refuse(
        CompletedSale sale, IReadOnlyList<StoredValueMove> moves, GiftCardSettings? limits = null)
    {
        // Both are dereferenced on every path below, so a null is turned away here rather than as
        // a null reference later.
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(moves);

        var loaded = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // A void is checked against what each card still holds, and adds nothing to the returned
        // dictionary.
        if (sale.IsVoid)
        {
            foreach (var line in sale.GiftCards.GroupBy(c => c.Card.AccountId, StringComparer.Ordinal))
            {
                // Void lines carry negative amounts, so negating the sum gives what the sale
                // loaded: lines of -20 and -5 on one card give 25.
                var returned = -line.Sum(c => c.Amount);
                var held = StoredValueLedger.Balance(moves, line.Key);
                // A card loaded with 25 that now holds 18 has had 7 spent, and the void is
                // refused. An equal balance passes.
                if (held < returned)
                {
                    // Only the first line's card is needed, since every line in the group shares
                    // its account.
                    var card = line.First().Card;
                    throw new GiftCardRefusedException(card,
                        $"{card.Label} holds {Money.Format(held)} of the {Money.Format(returned)} the sale loaded " +
                        "onto it: part of it " +
                        "has been spent, so the sale is not voided. Return the goods instead.");
                }
            }

            return loaded;
        }

        // Cards are checked in order and the first refusal throws, so no later card is looked at
        // and nothing is returned for the sale.
        foreach (var card in sale.GiftCards)
        {
            var id = card.Card.AccountId;
            // With no limits given, no amount is refused here.
            var limit = limits?.AmountProblem(card.Amount);
            if (limit is not null)
            {
                throw new GiftCardRefusedException(card.Card, $"{card.Card.Label}: {limit}");
            }

            if (!card.Reload)
            {
                if (StoredValueLedger.Activated(moves, id))
                {
                    throw new GiftCardActiveException(card.Card);
                }
            }
            else
            {
                // A card cannot pay for its own load: a tender drawn on the account being loaded is refused.
                if (sale.Tenders.Any(t => t.Amount > 0 && string.Equals(t.StoredValue?.AccountId, id, StringComparison.Ordinal)))
                {
                    throw new GiftCardRefusedException(card.Card,
                        $"{card.Card.Label} cannot pay for a load onto itself: pay for the load another way.");
                }

                // A load is made on the moves the screen saw: a card with no moves here is not on record, and
                // one whose moves have changed since is refused as changed.
                var before = StoredValueLedger.MovesOn(moves, id);
                // A missing screen count and an unknown card share one exception type. The message
                // tells the two apart, and an unknown card is reported first.
                if (card.Seen is not int seen || before == 0)
                {
                    throw new GiftCardRefusedException(card.Card,
                        before == 0
                            ? $"{card.Card.Label} is not on record here, so nothing can be loaded onto it: " +
                              "sell it as a new card."
                            : $"{card.Card.Label}: a load is made on the balance shown - take it off and load it " +
                              "again (Alt-F7).");
                }

                var current = StoredValueLedger.Balance(moves, id);
                // The count of moves, not the balance, decides staleness, so a spend followed by
                // an equal load on another register still reads as changed.
                if (before != seen)
                {
                    throw new GiftCardChangedException(card.Card, current, before);
                }

                // A card listed twice in one sale is written twice, so the second line's amount
                // adds to the first line's.
                loaded[id] = (loaded.TryGetValue(id, out var sofar) ? sofar : current) + card.Amount;
            }
        }

        return loaded;
    }
}
