/*
 * Defines a returned invoice line as one with a negative quantity and formats the shared summary
 * text for returns.
 */
using System.Globalization;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>One definition of a returned line: a negative quantity.</summary>
public static class ReturnedGoods {
    public static bool IsReturned(InvoiceLine line) { ArgumentNullException.ThrowIfNull(line); return line.Quantity < 0; }

    /// <summary>One money label wherever operational output names returns.</summary>
    public static string Text(int returnInvoices, int returnedLines, decimal returns) {
        // With no returned lines the text is "no returns" whatever the other counts; otherwise 2
        // and 3 give "2 return invoices, 3 returned lines" followed by the formatted amount in
        // parentheses.
        if (returnedLines == 0) return "no returns";
        string invoices = returnInvoices switch {
            0 => string.Empty,
            1 => "1 return invoice, ",
            _ => returnInvoices.ToString(CultureInfo.InvariantCulture) + " return invoices, ",
        };
        string lines = returnedLines == 1 ? "1 returned line" : returnedLines.ToString(CultureInfo.InvariantCulture) + " returned lines";
        return $"{invoices}{lines} ({Money.Format(returns)})";
    }
}
