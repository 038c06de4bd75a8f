namespace JalmeTia.Core.Reporting;

/// <summary>
/// The order matters: Nec is the default a blank setting stores, and Of treats any kind but Misc as
/// Nec.
/// </summary>
public enum Form1099Kind
{
   /// <summary>The 1099-NEC, for nonemployee compensation.</summary>
   Nec,

   /// <summary>The 1099-MISC, for other income.</summary>
   Misc,
}

/// <summary>What the year-end reports say at the top for each form: its number and the name of the one box a paid row fills.</summary>
public sealed record Form1099Form(Form1099Kind Kind, string ShortName, string BoxNumber,
   string BoxTitle, string Title, string OmbNumber)
{
   /// <summary>
   /// Box 1 here is the box as numbered before 2026; Of with a year gives 1a from 2026 on.
   /// </summary>
   public static readonly Form1099Form Nec = new(Form1099Kind.Nec, "1099-NEC", "1",
      "Nonemployee compensation", "Nonemployee Compensation", "1545-0116");

   /// <summary>
   /// The 1099-MISC keeps box 3 in every year.
   /// </summary>
   public static readonly Form1099Form Misc = new(Form1099Kind.Misc, "1099-MISC", "3",
      "Other income", "Miscellaneous Information", "1545-0115");

   /// <summary>The box for federal income tax withheld.</summary>
   public const string WithheldBox = "4";

   /// <summary>The form for a kind, with its box numbered as before 2026.</summary>
   public static Form1099Form Of(Form1099Kind kind) =>
      kind == Form1099Kind.Misc ? Misc : Nec;

   /// <summary>
   /// The same form for the year it runs at: from 2026 the 1099-NEC's box is numbered 1a
   /// instead of 1.
   /// </summary>
   public static Form1099Form Of(Form1099Kind kind, int year) =>
      kind == Form1099Kind.Misc ? Misc
      : year >= 2026 ? Nec with { BoxNumber = "1a" }
      : Nec;

   /// <summary>
   /// For example "Form 1099-NEC".
   /// </summary>
   public string Name => "Form " + this.ShortName;
   /// <summary>
   /// The title is lowercased for the sentence, so the NEC reads "Box 1, nonemployee compensation".
   /// </summary>
   public string Box => "Box " + this.BoxNumber + ", " + this.BoxTitle.ToLowerInvariant();
}
