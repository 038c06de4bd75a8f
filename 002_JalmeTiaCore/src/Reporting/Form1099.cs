namespace JalmeTia.Core.Reporting;

/// <summary>What a box on a 1099 form holds.</summary>
public enum Form1099BoxKind
{
    /// <summary>
    /// A box holds money, a check mark, or text.
    /// </summary>
    Money,
    Check,
    Text
}

/// <summary>How a form differs from the one issued before.</summary>
public enum Form1099Change
{
    /// <summary>
    /// NotIssued means no earlier form exists to compare against.
    /// </summary>
    NotIssued,
    Same,
    Amount,
    /// <summary>
    /// A change to the name, the TIN or the form kind.
    /// </summary>
    NameTinOrForm
}

/// <summary>
/// Copy B and Copy 2 go to the recipient; the Payer copy is kept.
/// </summary>
public enum Form1099Copy
{
    B,
    Two,
    Payer
}

