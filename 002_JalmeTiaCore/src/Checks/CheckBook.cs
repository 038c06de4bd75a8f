/*
 * Keeps a list of named checkbooks with the empty-Guid book always first, checks the list's names
 * and ids, and finds a name by id.
 */
namespace JalmeTia.Core.Checks;

public sealed record CheckBook(Guid Id, string Name)
{
    public const int MaxNameLength = 40;

    public static Guid FirstId => Guid.Empty;

    public static CheckBook First { get; } = new CheckBook(Guid.Empty, "Checks");

    /// <summary>
    /// Takes the first saved book with the empty id, or First if there is none, then the other
    /// books in saved order; e.g. [A, (empty, "Main"), B] gives [Main, A, B], and null gives
    /// [Checks].
    /// </summary>
    public static IReadOnlyList<CheckBook> Of(IReadOnlyList<CheckBook>? saved)
    {
        var all = saved ?? [];
        var first = all.FirstOrDefault(b => b.Id == Guid.Empty) ?? CheckBook.First;
        return [first, .. all.Where(b => b.Id != Guid.Empty)];
    }

    /// <summary>
    /// Returns the message for the first rule that fails, or null if all pass.
    /// </summary>
    public static string? Problem(IReadOnlyList<CheckBook> books)
    {
        ArgumentNullException.ThrowIfNull(books);
        // This check runs first so that the Trim calls below never meet a null name.
        if (books.Any(b => string.IsNullOrWhiteSpace(b.Name)))
            return "Give every checkbook a name (\"Operating account\").";
        if (books.Any(b => b.Name.Trim().Length > MaxNameLength))
            return $"A checkbook's name is at most {MaxNameLength} letters.";
        if (books.GroupBy(b => b.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            return "Two checkbooks have the same name: give each its own.";
        return books.GroupBy(b => b.Id).Any(g => g.Count() > 1) ? "Two checkbooks have the same id." : null;
    }

    public static string NameOf(IReadOnlyList<CheckBook> books, Guid id)
    {
        ArgumentNullException.ThrowIfNull(books);
        // An unknown id yields a fallback phrase, never null.
        return books.FirstOrDefault(b => b.Id == id)?.Name ?? "another checkbook";
    }
}
