using System.Globalization;
using System.Text;
 
namespace JalmeTia.Core.Reporting;
 
/// <summary>
/// Writes the text the CSV downloads are made of, the way Excel wants it: numbers the same in
/// every culture, quotes doubled and cells holding commas quoted, and a cell that Excel would
/// read as a formula stopped from starting one.
/// </summary>
public static class Csv
{
    /// <summary>Text for a cell: quoted when it needs to be, and a cell that starts with a
    /// mark Excel treats as a formula is started with a quote instead.</summary>
    public static string Text(string? text)
    {
        var value = text ?? string.Empty;
        // A leading =, +, -, @, tab or carriage return would start a formula in a spreadsheet, so
        // an apostrophe is put in front.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            value = "'" + value;
 
        return Quote(value);
    }
 
    /// <summary>Money with two decimal places, never a culture's own separators.</summary>
    public static string Amount(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
 
    public static string Number(long number) => number.ToString(CultureInfo.InvariantCulture);
 
    public static string Day(DateOnly? day) => day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
 
    /// <summary>One row of cells that are already written.</summary>
    public static string Row(params string[] fields) => string.Join(",", fields);
 
    /// <summary>The whole file: the header, the rows and the ending Excel expects.</summary>
    public static string File(IEnumerable<string> header, IEnumerable<string> rows)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(rows);
 
        var file = new StringBuilder();
        // Header cells go through Text here; rows must already be written with Text, Amount and
        // the other helpers.
        file.Append(Row(header.Select(Text).ToArray())).Append("\r\n");
        // Each row ends with CRLF, including the last.
        foreach (var row in rows) file.Append(row).Append("\r\n");
        return file.ToString();
    }
 
    private static string Quote(string value)
    {
        // Only cells holding a comma, quote or line break are quoted; quotes inside are doubled,
        // so a"b becomes "a""b".
        return value.IndexOfAny([',', '"', '\n', '\r']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
