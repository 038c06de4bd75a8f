using System.Security.Cryptography;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Security;

/// <summary>
/// Which roll counts, and which key the shop holds: the rules everywhere that use the rolls
/// agree through one place. Competing rolls that retire the same key are told apart by their
/// order, then by the roll's own nonce, so a tie breaks the same way on every computer.
/// No SQL and no time read here: comparisons only.
/// </summary>
public static class KeyRolls
{
    /// <summary>The roll that counts for a retired key: the first by its order, or, for rolls
    /// with the same order, by the roll's nonce. Null when no roll retired that key.</summary>
    public static SignedKeyRoll Winner(IEnumerable<SignedKeyRoll> rolls, string retiredKeyId)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        return rolls
            .Where(r => r.Roll.RetiredKeyId == retiredKeyId)
            .OrderBy(r => r.Order)
            .ThenBy(r => r.Roll.Nonce, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>The rolls that are not the one that counts for the key they retire.</summary>
    public static IReadOnlyList<SignedKeyRoll> Losers(IEnumerable<SignedKeyRoll> rolls)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        var all = rolls.ToList();
        var losers = new List<SignedKeyRoll>();

        // Winner is asked again for each roll's own retired key, so every roll that is not first
        // by order then nonce for that key lands here, in the order the rolls came in.
        losers.AddRange(all.Where(r => !ReferenceEquals(Winner(all, r.Roll.RetiredKeyId), r)));
        return losers;
    }

    /// <summary>The key the shop holds now, given the key the computer holds: where a losing roll
    /// lies behind the current key, the key the roll that beat it granted; else the key granted by
    /// the roll that counts for the current key; until neither applies. Null when the computer
    /// holds no key.</summary>
    public static string ShopKeyId(IEnumerable<SignedKeyRoll> rolls, string heldKeyId)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        if (heldKeyId is null) { return null; }
        var all = rolls.ToList();
        var current = heldKeyId;

        // Each step moves to another key, so more than Count steps can only mean a ring of rolls;
        // the bound ends the walk on the key reached so far.
        for (var step = 0; step <= all.Count; step++)
        {
            // A losing roll anywhere behind the current key sends the walk to what the winner of
            // that contest granted, before the current key's own roll is followed.
            var lost = FirstLost(all, current);
            if (lost is not null && Winner(all, lost.Roll.RetiredKeyId) is { } taker)
            {
                current = taker.Roll.NewKeyId;
                continue;
            }
            if (Winner(all, current) is { } counting)
            {
                current = counting.Roll.NewKeyId;
                continue;
            }
            break;
        }
        return current;
    }

    /// <summary>Whether a roll still counts: it is the roll that counts for the key it retires,
    /// and no losing roll lies behind the key it grants.</summary>
    public static bool Counts(IEnumerable<SignedKeyRoll> rolls, SignedKeyRoll roll)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        ArgumentNullException.ThrowIfNull(roll);
        var all = rolls.ToList();

        // A roll that won its own contest still stops counting once any losing roll lies behind
        // the key it grants.
        return ReferenceEquals(Winner(all, roll.Roll.RetiredKeyId), roll)
            && FirstLost(all, roll.Roll.NewKeyId) is null;
    }

    /// <summary>Walks back from a key through the rolls that granted each key and returns the
    /// earliest losing roll met on the way, or null when there is none.</summary>
    private static SignedKeyRoll FirstLost(List<SignedKeyRoll> list, string keyId)
    {
        SignedKeyRoll first = null;
        var key = keyId;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The set of keys already met ends the walk when rolls form a ring; Add returns false on
        // the second visit.
        while (seen.Add(key))
        {
            // Only the first roll that granted the key is followed back.
            var granted = list.FirstOrDefault(r => r.Roll.NewKeyId == key);
            if (granted is null) { break; }
            // Later assignments overwrite earlier ones, so the loser met last, the one furthest
            // back along the walk, is the one returned.
            if (!ReferenceEquals(Winner(list, granted.Roll.RetiredKeyId), granted)) { first = granted; }
            key = granted.Roll.RetiredKeyId;
        }
        return first;
    }

    /// <summary>The number a key carries - the number written on the roll that counted for it, or
    /// one more than the number of the key that roll retired, whichever is higher. A key no
    /// counting roll granted is 1.</summary>
    public static int NumberOf(IEnumerable<SignedKeyRoll> rolls, string keyId)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        return NumberOf(rolls.ToList(), keyId, 0);
    }

    private static int NumberOf(List<SignedKeyRoll> list, string keyId, int depth)
    {
        // The depth bound ends the walk on a ring of rolls that take each other's keys.
        var roll = depth > list.Count
            ? null
            : list.FirstOrDefault(r => r.Roll.NewKeyId == keyId && ReferenceEquals(Winner(list, r.Roll.RetiredKeyId), r));
        // The number written on the roll wins only when higher; for a roll marked 2 whose retired
        // key is 3, the result is 4.
        return roll is null ? 1 : Math.Max(roll.Roll.KeyNumber, NumberOf(list, roll.Roll.RetiredKeyId, depth + 1) + 1);
    }

    /// <summary>The number a key made now has to carry - one more than the highest number any
    /// counting roll's key carries, or 2 when no roll counts, the first key being 1.</summary>
    public static int NextNumber(IEnumerable<SignedKeyRoll> rolls)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        var list = rolls.ToList();
        // With no counting roll, the default of 1 stands for the first key, so the answer is 2.
        return list
            .Where(r => ReferenceEquals(Winner(list, r.Roll.RetiredKeyId), r))
            .Select(r => NumberOf(list, r.Roll.NewKeyId, 0))
            .DefaultIfEmpty(1)
            .Max() + 1;
    }

    /// <summary>The registers of <paramref name="inUse"/> that do not hold <paramref name="keyId"/>,
    /// in order.</summary>
    /// <param name="taken">Which register carries each key.</param>
    /// <param name="keyId">The key to look for.</param>
    /// <param name="inUse">The registers to check.</param>
    public static IReadOnlyList<int> NotTaken(IEnumerable<KeyTaken> taken, string keyId, IEnumerable<int> inUse)
    {
        ArgumentNullException.ThrowIfNull(taken);
        ArgumentNullException.ThrowIfNull(inUse);
        var holders = taken.Where(t => t.KeyId == keyId).Select(t => t.Register).ToHashSet();
        var result = new List<int>();
        // Registers are sorted by number; a register listed twice in inUse appears twice.
        result.AddRange(inUse.Where(r => !holders.Contains(r)).Order());
        return result;
    }
}
