namespace JalmeTia.Core.Reporting;

using JalmeTia.Core.Layaways;
using JalmeTia.Core.StoredValue;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Cash that left the shop's till and is not a sale: money the shop paid out, or handed a
/// customer who will not take it back. Day end subtracts it from what the shop holds, so the
/// pay-out he makes to the <see cref="DealerStatement"/> is not counted a second time as shop cash.
/// </summary>
public sealed record MovedMoney(string What, DateTimeOffset At, string StationName,
   decimal Amount, DateOnly CountsOn)
{
   /// <summary>
   /// The business day the till rang it, which can differ from CountsOn, the day it is counted on.
   /// </summary>
   public DateOnly RungOn => BusinessDate.Of(At);

   /// <summary>
   /// Everything that moved, each counted on its own business day. A missing list counts as empty;
   /// only store credit that was issued, not taken, is counted.
   /// </summary>
   public static IReadOnlyList<MovedMoney> Of(IEnumerable<DealerPaymentTaken> dealerPayments,
      IEnumerable<LayawayPaymentTaken> layawayPayments, IEnumerable<VoidEntry> voids,
      IEnumerable<StoredValueAdjustment> storeCredit) =>
      [
         .. (dealerPayments ?? Array.Empty<DealerPaymentTaken>()).Select(p => new MovedMoney($"Payment on account {p.DealerCode}",
            p.At, p.StationName, p.Tender.Amount, p.Day)),
         .. (layawayPayments ?? Array.Empty<LayawayPaymentTaken>()).Select(p => new MovedMoney($"Layaway {p.Layaway}",
            p.At, p.StationName, p.Tender.Amount, p.Day)),
         .. (voids ?? Array.Empty<VoidEntry>()).Select(v => new MovedMoney("Void", v.At, v.StationName, v.Total, v.Day)),
         .. (storeCredit ?? Array.Empty<StoredValueAdjustment>()).Where(a => a.Account.Kind == StoredValueKind.StoreCredit && a.Amount > 0)
            .Select(a => new MovedMoney("Store credit issued", a.By.At, a.By.StationName, a.Amount,
               a.Day)),
      ];
}
