using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Reporting;

/// <summary>A change to a commission rate - one dealer's, or the
/// company's when <see cref="DealerCode"/> is null - taking effect from
/// a billing month, with who posted it.</summary>
public sealed record CommissionChange(
    Guid Id,
    string? DealerCode,
    decimal? FromPercent,
    decimal? ToPercent,
    BillingMonth Starts,
    PostedBy By)
{
    public bool IsCompany => DealerCode is null;

    /// <summary>The company's per-dealer switch before this change - the
    /// switch alone (Part CXLVII); null where the caller predates it, and
    /// where nothing moved.</summary>
    public bool? FromPerDealer { get; init; }

    /// <summary>After; the two differing is the mark (Part CXLVIII), null
    /// likewise.</summary>
    public bool? ToPerDealer { get; init; }

    /// <summary>The tiebreak within a month (Part CLVIII).</summary>
    public EntryOrder Order { get; init; }

    /// <summary>What moved, as a sentence: '14 % to 16 %', or
    /// 'per-vendor rates turned on'; one sentence carries both where both
    /// moved. Null on either side reads as the company's rate.</summary>
    public string What
    {
        get
        {
            // A null side reads as falling back to the company's rate rather than as zero.
            static string Rate(decimal? rate) => rate is { } r
                ? CommissionRule.Text(r)
                : "the company's rate";

            var parts = new List<string>();
            // Comparison of nullable decimals: null to null is no change, null to a number is a
            // change.
            if (FromPercent != ToPercent)
            {
                parts.Add(IsCompany
                    ? "company rate " + Rate(FromPercent) + " to " + Rate(ToPercent)
                    : Rate(FromPercent) + " to " + Rate(ToPercent));
            }

            // The per-dealer switch is only described for company changes; on a dealer's change it
            // is ignored.
            if (IsCompany && FromPerDealer != ToPerDealer)
            {
                // Any value other than true, including null, reads as "off".
                parts.Add("per-vendor rates turned " + (ToPerDealer == true ? "on" : "off"));
            }

            // Both parts join with "; ", e.g. "company rate 14 % to 16 %; per-vendor rates turned
            // on".
            return parts.Count > 0 ? string.Join("; ", parts) : "no change";
        }
    }

    /// <summary>A line for the change list: the month it starts, what
    /// moved, and who posted it, when and where.</summary>
    public string Describe() =>
        $"from {Starts.Name}: {What} - by {By.Operator.Name}"
        + (By.AdminPinEntered ? ", admin PIN" : string.Empty)
        + $", {By.At.LocalDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)} on {By.StationName}";
}
