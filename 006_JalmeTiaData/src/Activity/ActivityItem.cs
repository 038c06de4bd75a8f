using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.Activity;

/// One thing that happened: the cashier, the register, when, what it was, and
/// which vendors it touched. The detail lines are kept as the ledger wrote
/// them, because someone asking "what happened on the 17th" wants the words
/// the system used rather than a second opinion about them.
public sealed record ActivityItem(
    DateTimeOffset At,
    string Who,
    int? Register,
    ActivityKind Kind,
    string What,
    IReadOnlyList<string> Vendors,
    IReadOnlyList<string> Detail,
    bool FromSecurityLog = false)
{
    /// <summary>
    /// Cleans every text field through the same filter, leaving At, Register, Kind and
    /// FromSecurityLog untouched. Vendors and Detail become new lists, so the result never shares
    /// them with the original.
    /// </summary>
    public ActivityItem Cleaned() => this with
    {
        Who = ActivityText.Clean(Who),
        What = ActivityText.Clean(What),
        Vendors = [.. Vendors.Select(ActivityText.Clean)],
        Detail = [.. Detail.Select(ActivityText.Clean)],
    };
}

/// Keeps sensitive material out of the activity stream. The same rules apply
/// to every source, because the stream is composed from them and a reviewer
/// reading it is exactly who is meant to see what did not.
public static class ActivityText
{
    /// <summary>
    /// Filters run card numbers first, then gift-card codes, then tax IDs, each on the previous
    /// output, so changing the order changes which pattern sees already-masked text. A null input
    /// comes back as an empty string rather than throwing.
    /// </summary>
    public static string Clean(string? text) =>
        TaxIdFilter.Redact(GiftCardCode.Redact(CardNumberFilter.Redact(text ?? string.Empty)));
}

/// What to look at, with the kind of selection a reviewer actually makes.
/// Every property is optional, and a page is usually just a range of dates.
public sealed record ActivityQuery(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    ActivityKind? Kind = null,
    int? Register = null,
    string? Person = null,
    string? Vendor = null,
    string? Search = null)
{
    /// No filter at all, which is what ordinary use wants.
    public static ActivityQuery All { get; } = new();

    public bool Matches(ActivityItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // From is inclusive and To exclusive, so consecutive day ranges never count an item twice.
        // An item with no register never matches a Register filter.
        return
            (From is not { } from || item.At >= from) &&
            (To is not { } to || item.At < to) &&
            (Kind is not { } kind || item.Kind == kind) &&
            (Register is not { } register || item.Register == register) &&
            (string.IsNullOrWhiteSpace(Person) || item.Who.Contains(Person.Trim(), StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(Vendor) || item.Vendors.Contains(Vendor.Trim(), StringComparer.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(Search) || Words(Search)
                .All(w => item.What.Contains(w, StringComparison.OrdinalIgnoreCase)
                       || item.Who.Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Splits on spaces only, so tabs or newlines stay inside a word.
    /// </summary>
    private static string[] Words(string text) =>
        text.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}

/// One page of the stream, plus what the caller needs in order to ask for the
/// next one.
public sealed record ActivityPage(
    IReadOnlyList<ActivityItem> Items,
    bool More,
    DateTimeOffset? SearchedBackTo);

/// One step of a back-in-time walk. Unlike a page, it says where the walk got
/// to, so asking "older" again continues from there rather than starting over.
public sealed record ActivityBatch(
    IReadOnlyList<ActivityItem> Items,
    string? Next,
    DateTimeOffset? ReachedBack);
