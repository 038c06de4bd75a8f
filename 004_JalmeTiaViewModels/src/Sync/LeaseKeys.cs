/*
 * Builds lease keys as a kind prefix plus an identifier, so different record kinds never share a
 * key.
 */
namespace JalmeTia.ViewModels.Sync;

public static class LeaseKeys
{
    /// <summary>
    /// "D" gives the hyphenated 36-character form, so the same Guid always gives the same key.
    /// </summary>
    public static string Dealer(Guid id) => "dealer:" + id.ToString("D");
    public static string Booth(Guid id) => "booth:" + id.ToString("D");
    public static string ItemType(Guid id) => "item-type:" + id.ToString("D");
    public static string DealerSale(Guid id) => "dealer-sale:" + id.ToString("D");
    /// <summary>
    /// Trimmed, so " 12" and "12" both give "customer:12". Settings sections are not trimmed.
    /// </summary>
    public static string Customer(string number) => "customer:" + number.Trim();

    public static string Settings(string section) => "settings:" + section;
}
