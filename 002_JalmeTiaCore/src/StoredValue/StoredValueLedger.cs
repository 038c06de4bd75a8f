using System.Collections.ObjectModel;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.StoredValue;

/// <summary>The whole movements-book. Everything in it is computed.</summary>
public static class StoredValueLedger
{
    /// <summary>Every movement line: gift cards sold, reloaded or voided, stored value spent or refunded
    /// as a tender, and the effective adjustments, ordered by time.</summary>
    public static IReadOnlyList<StoredValueMove> Moves(
        IEnumerable<CompletedSale> sales, IEnumerable<StoredValueAdjustment> adjustments)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(adjustments);

        var rows = new List<StoredValueMove>();
        foreach (var sale in sales)
        {
            foreach (var card in sale.GiftCards)
            {
                // A void line carries the card amount as recorded on the voided sale; it sets
                // neither Sold nor Reloaded, so it never counts as an activation or as a load.
                rows.Add(sale.IsVoid ? new(card.Card, card.Amount, sale.CompletedAt, sale.StationName,
                             $"Taken back off by void {sale.Number}", sale.Number)
                    : card.Reload
                        ? new(card.Card, card.Amount, sale.CompletedAt, sale.StationName,
                              $"Loaded on {sale.Number}", sale.Number) { Reloaded = true, Seen = card.Seen }
                        : new(card.Card, card.Amount, sale.CompletedAt, sale.StationName,
                              $"Sold on {sale.Number}", sale.Number) { Sold = true });
            }
            // Spent from a stored-value account. A negative tender is a refund onto it and says so in the note.
            foreach (var tender in sale.Tenders.Where(t => t.StoredValue is not null))
                rows.Add(new(tender.StoredValue!, -tender.Amount, sale.CompletedAt, sale.StationName,
                    tender.Amount >= 0 ? $"Spent on {sale.Number}" : $"Refund onto it, {sale.Number}", sale.Number));
        }
        // Only effective adjustments become lines, so of several sharing a key only one ever
        // reaches a balance.
        rows.AddRange(Effective(adjustments).Select(a => new StoredValueMove(a.Account,
                a.Amount, a.By.At, a.By.StationName, a.Note, null) { BroughtIn = a.BroughtIn }));
        var book = new List<StoredValueMove>();
        // OrderBy is a stable sort: lines with the same time keep their order, sale lines first
        // and adjustments after.
        book.AddRange(rows.OrderBy(m => m.At));
        return new ReadOnlyCollection<StoredValueMove>(book);
    }

    /// <summary>The adjustments that count. One without a key always counts; of those sharing a key,
    /// only the one with the lowest order (then the lowest id) does.</summary>
    public static IReadOnlyList<StoredValueAdjustment> Effective(IEnumerable<StoredValueAdjustment> adjustments)
    {
        ArgumentNullException.ThrowIfNull(adjustments);

        // A list that is already a collection is read in place; any other sequence is copied once,
        // so it is enumerated only once.
        var all = adjustments as IReadOnlyCollection<StoredValueAdjustment>
                  ?? new ReadOnlyCollection<StoredValueAdjustment>(adjustments.ToList());
        // Keys are compared ordinally, so keys differing only in case are separate groups and all
        // of their winners count.
        var winners = all.Where(a => a.Key is not null)
                         .GroupBy(a => a.Key!, StringComparer.Ordinal)
                         .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Order).ThenBy(a => a.Id).First().Id,
                             StringComparer.Ordinal);
        // Every keyed adjustment has an entry in winners, so this lookup never misses. If two
        // adjustments share both a key and the lowest id, both count.
        return new ReadOnlyCollection<StoredValueAdjustment>(
            all.Where(a => a.Key is null || winners[a.Key] == a.Id).ToList());
    }

    /// <summary>The sum of the movement lines recorded against this account.</summary>
    public static decimal Balance(IEnumerable<StoredValueMove> moves, string accountId) =>
        moves.Where(m => m.Account.AccountId == accountId).Sum(m => m.Amount);

    /// <summary>
    /// The net of every line on accounts of this kind; an overdrawn account lowers the total rather
    /// than being left out.
    /// </summary>
    public static decimal Outstanding(IEnumerable<StoredValueMove> moves, StoredValueKind kind) =>
        moves.Where(m => m.Account.Kind == kind).Sum(m => m.Amount);

    /// <summary>Whether the book records anything at all against this account.</summary>
    public static bool OnRecord(IEnumerable<StoredValueMove> moves, string accountId) =>
        moves.Any(m => string.Equals(m.Account.AccountId, accountId, StringComparison.Ordinal));

    /// <summary>Why a card cannot be activated: the book already has lines for it, whether or not its
    /// balance is back at zero. Null when the card is fresh.</summary>
    public static string? ActivationProblem(IEnumerable<StoredValueMove> moves, StoredValueRef card)
    {
        ArgumentNullException.ThrowIfNull(moves);
        ArgumentNullException.ThrowIfNull(card);
        // The sign of the sum only picks the message. Any line at all, even one that brings the
        // balance back to zero, blocks activation.
        var lines = moves.Where(m => string.Equals(m.Account.AccountId, card.AccountId, StringComparison.Ordinal)).ToList();
        if (lines.Count == 0) return null;
        var balance = lines.Sum(m => m.Amount);
        return balance > 0
            ? $"{card.Label} is already active: it holds {Money.Format(balance)}. A card is activated once - use a new card."
            : $"{card.Label} was used before (it holds {Money.Format(balance)}). A card is activated once - use a new card.";
    }

    /// <summary>Whether this account has ever been activated — sold or brought in. A balance can be zero
    /// while an activation stands.</summary>
    public static bool Activated(IEnumerable<StoredValueMove> moves, string accountId)
    {
        ArgumentNullException.ThrowIfNull(moves);
        // Reloads, spends and voids never count as an activation, so a card that was only loaded
        // is not activated.
        return moves.Any(m => (m.Sold || m.BroughtIn)
            && string.Equals(m.Account.AccountId, accountId, StringComparison.Ordinal));
    }

    /// <summary>Gift cards with more than one activation (sold or brought-in line), by account id.</summary>
    public static IReadOnlyList<(StoredValueRef Card, int Activations)> ActivatedAgain(
        IEnumerable<StoredValueMove> moves) =>
        moves.Where(m => m.Account.Kind == StoredValueKind.GiftCard)
             .GroupBy(m => m.Account.AccountId, StringComparer.Ordinal)
             .Select(g => (Card: g.First().Account, Activations: g.Count(m => m.Sold || m.BroughtIn)))
             .Where(x => x.Activations > 1)
             .OrderBy(x => x.Card.AccountId, StringComparer.Ordinal)
             .ToList();

    /// <summary>How many movement lines the book records against this account.</summary>
    public static int MovesOn(IEnumerable<StoredValueMove> moves, string accountId)
    {
        ArgumentNullException.ThrowIfNull(moves);
        return moves.Count(m => string.Equals(m.Account.AccountId, accountId, StringComparison.Ordinal));
    }

    /// <summary>Each card from <see cref="LoadsApart"/> with the number of its loads.</summary>
    public static IReadOnlyList<(StoredValueRef Card, int Additions)> ReloadedApart(
        IEnumerable<StoredValueMove> moves) =>
        LoadsApart(moves).Select(l => (l.Card, l.Loads.Count)).ToList();

    /// <summary>Gift-card reloads grouped by card and the register they were seen at, keeping the groups
    /// with more than one load. Loads come back ordered by invoice register and sequence; groups by
    /// account id, then register.</summary>
    public static IReadOnlyList<(StoredValueRef Card, int Register, IReadOnlyList<StoredValueMove> Loads)> LoadsApart(
        IEnumerable<StoredValueMove> moves)
    {
        ArgumentNullException.ThrowIfNull(moves);
        // Only reloads carry Seen, so sales, spends and adjustments never form a group here.
        return moves.Where(m => m.Seen is not null && m.Account.Kind == StoredValueKind.GiftCard)
                    .GroupBy(m => (m.Account.AccountId, m.Seen!.Value))
                    .Where(g => g.Count() > 1)
                    .Select(g => (
                        Card: g.First().Account,
                        Register: g.Key.Value,
                        Loads: (IReadOnlyList<StoredValueMove>)g.OrderBy(m => m.Invoice?.Register)
                            .ThenBy(m => m.Invoice?.Sequence).ToList()))
                    .OrderBy(x => x.Card.AccountId, StringComparer.Ordinal).ThenBy(x => x.Register)
                    .ToList();
    }

    /// <summary>Accounts whose recorded movements net to a negative balance, by account id.</summary>
    public static IReadOnlyList<(StoredValueRef Account, decimal Balance)> Overdrawn(IEnumerable<StoredValueMove> moves)
    {
        var problems = new List<(StoredValueRef Account, decimal Balance)>();
        // Every kind of account is checked, not only gift cards.
        problems.AddRange(moves.GroupBy(m => m.Account.AccountId, StringComparer.Ordinal)
                   .Select(g => (Account: g.First().Account, Balance: g.Sum(m => m.Amount)))
                   .Where(x => x.Balance < 0)
                   .OrderBy(x => x.Account.AccountId, StringComparer.Ordinal));
        return new ReadOnlyCollection<(StoredValueRef, decimal)>(problems);
    }
}
