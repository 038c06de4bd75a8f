namespace JalmeTia.Core.Reporting;

using System;
using System.Linq;

/// <summary>
/// What a store needs about its own filing, all of which can be left blank until the year end
/// run asks for it. The threshold is a decision this machine cannot make; the IRS's amount for
/// the year is worked out for the shop. The form itself is the shop's to choose.
/// </summary>
/// <param name="Threshold">Whole cents, or none to file to the IRS's amount for the year.</param>
/// <param name="Phone">A phone number for 1099 questions.</param>
public sealed record Form1099Settings(decimal? Threshold = null, string PayerTin = null,
   Form1099Kind Form = Form1099Kind.Nec, string Phone = null)
{
   /// <summary>
   /// The filing threshold the IRS asks for: $600 through 2025, $2,000 from 2026.
   /// </summary>
   public static decimal IrsThreshold(int year) => year > 2025 ? 2000m : 600m;

   /// <summary>What the screen and the file print for the form the shop had chosen.</summary>
   public Form1099Form Forms => Form1099Form.Of(this.Form);

   /// <summary>
   /// The amount that year's screen and file filter by: what the shop typed, or the IRS's
   /// amount for that year when it left it blank.
   /// </summary>
   public decimal ThresholdFor(int year) => this.Threshold ?? IrsThreshold(year);

   /// <summary>Why these can't be saved, or none; a negative penny amount is no threshold at all, and a tax id that isn't a tax id can't go on a form.</summary>
   public string Problem =>
      this.Threshold is { } t && (t < 0 || t != Money.Round(t))
         ? "The 1099 threshold is an amount in whole cents (blank for the IRS's)."
      : !string.IsNullOrEmpty(this.PayerTin) && !IsEin(this.PayerTin)
         ? "The store's federal tax ID is an EIN: nine digits, written 12-3456789."
      : !Enum.IsDefined(this.Form)
         ? "Choose which 1099 the shop files: the 1099-NEC or the 1099-MISC."
      : this.Phone is { } p && (p.Length > MaxPhoneLength || p.Any(char.IsControl))
         ? $"The phone for 1099 questions is at most {MaxPhoneLength} characters on one line."
      : null;

   /// <summary>The longest a written-out shop number may be.</summary>
   public const int MaxPhoneLength = 40;

   /// <summary>Nine digits with a dash after the second; nine bare digits do not count.</summary>
   public static bool IsEin(string text) =>
      text.Length == 10 && text[2] == '-' && text.Remove(2, 1).All(char.IsAsciiDigit);
}
