namespace JalmeTia.Core.Sync;

/// <summary>
/// A summary of what a rollback to a given point will undo, over the same change log the rollback itself
/// replays: the number of change entries, how many are sales (with how much they amount to), which invoice
/// numbers those sales used, how many of each other kind of transaction there are, the cheque numbers,
/// and the number of named-item edits. It is shown to the admin at the approval prompt, so the admin sees
/// what is being undone rather than just that something is.
/// </summary>
public sealed record RollbackPreview(
    int Entries,
    int Sales,
    decimal SalesTotal,
    string? Invoices,
    int Returns,
    int Voids,
    int Payments,
    IReadOnlyList<long> Checks,
    int Edits,
    int Other)
{
    /// <summary>An empty preview - nothing changed in the window, so there is nothing to show.</summary>
    public static RollbackPreview Nothing { get; } =
        new(0, 0, decimal.Zero, null, 0, 0, 0, Array.Empty<long>(), 0, 0);

    /// <summary>
    /// One human sentence, in the same shape as a count list: "3 sales (Invoices 1201 to 1203,
    /// ₱1,450.00), 1 payment, 1 edit and 2 other changes".
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        // The invoice text and its comma are left out when Invoices is null, so a sale count then
        // shows only the total, such as "2 sales (₱300.00)".
        if (Sales > 0) parts.Add($"{Count(Sales, "sale")} ({(Invoices is null ? "" : Invoices + ", ")}{Money.Format(SalesTotal)})");
        if (Returns > 0) parts.Add(Count(Returns, "return"));
        if (Voids > 0) parts.Add(Count(Voids, "cancelled transaction"));
        if (Payments > 0) parts.Add(Count(Payments, "payment"));
        // Cheque numbers use the invariant culture, so the ids print as plain digits whatever the
        // register's locale is.
        if (Checks.Count > 0) parts.Add($"{Count(Checks.Count, "check")} ({string.Join(", ", Checks.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)))})");
        if (Edits > 0) parts.Add(Count(Edits, "edit"));
        if (Other > 0) parts.Add(Count(Other, "other change", "other changes"));
        // No parts gives "nothing", one part stands alone, and three parts read "a, b and c" with
        // no comma before "and".
        return parts.Count switch
        {
            0 => "nothing",
            1 => parts[0],
            _ => string.Join(", ", parts[..^1]) + " and " + parts[^1],
        };
    }

    /// <summary>
    /// The count is grouped the same way everywhere, so 1200 prints "1,200 sales". A plural that is
    /// not just the word plus "s" must be passed in.
    /// </summary>
    private static string Count(int n, string one, string? many = null) =>
        $"{n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} {(n == 1 ? one : many ?? one + "s")}";
}
