using System.Globalization;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// Posting key shapes, in one place so that the writers cannot quietly diverge on the format of a
/// key. Keys are structural, not cryptographic; they describe a logical charge.
/// </summary>
public static class PostingKeys
{
    /// <summary>
    /// Rent posting key shape: "rent:{boothId}:{dealerCode}:{month}:{partIndex}".
    /// </summary>
    public static string Rent(System.Guid booth, string dealer, BillingMonth month, int part) =>
        string.Create(CultureInfo.InvariantCulture, $"rent:{booth:D}:{dealer}:{month}:{part}");

    /// <summary>
    /// Rent group prefix shape: "rent:{boothId}:{dealerCode}:{month}:".
    /// </summary>
    public static string RentGroup(System.Guid booth, string dealer, BillingMonth month) =>
        $"rent:{booth:D}:{dealer}:{month}:";

    /// <summary>
    /// Late fee posting key shape: "late:{boothId}:{dealerCode}:{month}".
    /// </summary>
    public static string LateFee(System.Guid booth, string dealer, BillingMonth month) =>
        $"late:{booth:D}:{dealer}:{month}";

    /// <summary>
    /// Settlement posting key shape: "settle:{dealerCode}:{month}:{partIndex}".
    /// </summary>
    public static string Settlement(string dealer, BillingMonth month, int part) =>
        string.Create(CultureInfo.InvariantCulture, $"settle:{dealer}:{month}:{part}");

    /// <summary>
    /// Settlement group prefix shape: "settle:{dealerCode}:{month}:".
    /// </summary>
    public static string SettlementGroup(string dealer, BillingMonth month) =>
        $"settle:{dealer}:{month}:";

    /// <summary>
    /// Key shape for an advance: "advance:{postingId}". Unlike the charge shapes above this is not
    /// worked out from a month.
    /// </summary>
    public static string Advance(System.Guid posting) => $"advance:{posting:D}";
}
