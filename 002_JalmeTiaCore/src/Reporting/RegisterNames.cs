namespace JalmeTia.Core.Reporting;

/// <summary>
/// which till a record is written on when <i>the record</i> is what says.
/// </summary>
/// <remarks>
/// What <see cref="DailySummary.Drawer"/> does is decide which tills a day
/// has on the word of the money already moved on them. A petty-cash paid
/// out for a delivery and visibly intended for the register that did the
/// ringing is not drawer 39's business - it is the drawer whose name the
/// record carries. Where a record names a person and no register (older
/// data, and a few reports' out-parameters), the drawer that person is
/// running that day owns it, on the same footing
/// <see cref="Refunds.RefundReconciliation.Drawers"/> uses.
/// </remarks>
public static class RegisterNames
{
    /// <summary>The registers each person ran on <paramref name="numbered"/>
    /// - a transaction's name and its register, or a drawer's name and its
    /// number - as unambiguous persons only.</summary>
    /// <remarks>One spelled two ways opens two drawers (Part CXLII) and is
    /// better left unattributed, which is reported, than attributed to a
    /// till somebody else also ran.</remarks>
    public static IReadOnlyDictionary<string, int> Owners(
        IEnumerable<(string? Name, int Register)> numbered)
    {
        ArgumentNullException.ThrowIfNull(numbered);

        // Registers of zero or below and blank names give no evidence and are dropped before
        // grouping.
        return numbered
            .Where(x => x.Register > 0 && !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => x.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(x => x.Register).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Register, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether a record belongs to <paramref name="register"/> -
    /// the register it names, or the register the word of the person who
    /// wrote it says they ran.</summary>
    public static bool Belongs(int register, int recordRegister, string? recordName,
        IReadOnlyDictionary<string, int> owners)
    {
        ArgumentNullException.ThrowIfNull(owners);

        // A positive register on the record always wins; the name is consulted only when the
        // record carries no register.
        return recordRegister > 0
            ? recordRegister == register
            : owners.TryGetValue((recordName ?? string.Empty).Trim(), out int owner)
               && owner == register;
    }
}
