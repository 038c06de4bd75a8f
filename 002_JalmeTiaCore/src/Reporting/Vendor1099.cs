namespace JalmeTia.Core.Reporting;

using JalmeTia.Core.Sales;

using System;
using System.Collections.Generic;

/// <summary>
/// One dealer's line for a year's end run. <paramref name="Checks"/> is the value of checks the
/// shop put in their hand in the year, which can be more than what the year's sales came to when
/// a check covered a prior year's balance.
/// </summary>
public sealed record Vendor1099(string DealerCode, string Name, string LegalName, DealerTaxInfo Tax,
   IReadOnlyList<string> Address, decimal Checks, decimal Advances)
{
   /// <summary>
   /// Advances count toward what was paid along with checks, so 500 in checks and 150 in advances
   /// come to 650.
   /// </summary>
   public decimal Paid => this.Checks + this.Advances;
   /// <summary>
   /// Blank when the dealer has no tax details.
   /// </summary>
   public string MaskedTin => this.Tax?.MaskedTaxId;

   /// <summary>
   /// A dealer with no tax details is not exempt.
   /// </summary>
   public bool Exempt => this.Tax?.ExemptFrom1099 == true;

   public string SecondName { get; init; }

   public Guid? VendorId { get; init; }
}
