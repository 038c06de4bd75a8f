using System.Linq;

namespace JalmeTia.Core.Issues;

/// <summary>One existing issue that <see cref="IssueSimilarity.Rank"/> found close to a new report.</summary>
public sealed record IssueMatch(IssueItem Item, double Score, int SharedWords);

/// <summary>
/// Finds the reports that already exist when a new one is written, so a duplicate need not be filed.
/// </summary>
/// <remarks>
/// Deliberately simple: word overlap costs nothing and is wrong in understandable ways, and the
/// shopkeeper is what decides.
/// </remarks>
public static class IssueSimilarity
{
    /// <summary>How many are worth showing.</summary>
    public const int DefaultMax = 3;

    /// <summary>
    /// Shorter words are dropped both before and after stemming, so "bed" stemming to "b" never
    /// counts.
    /// </summary>
    private const int MinimumWordLength = 3;

    /// <summary>
    /// Order matters: the first matching suffix wins, so "ies" and "ers" must come before "s" and
    /// "er", or "batteries" would lose only its s.
    /// </summary>
    private static readonly string[] s_suffixes = ["ies", "ing", "ers", "ed", "er", "s"];

    /// <summary>Open items whose words overlap <paramref name="text"/>'s, closest first - <paramref name="items"/> is assumed newest first, which breaks a tie.</summary>
    public static IReadOnlyList<IssueMatch> Rank(string text, IEnumerable<IssueItem> items, int max = DefaultMax)
    {
        ArgumentNullException.ThrowIfNull(items);

        var query = Words(text);
        // An empty query or a non-positive max gives no matches instead of listing everything.
        if (query.Count == 0 || max <= 0) return [];

        return items
            .Where(i => i.IsOpen)
            .Select(i =>
            {
                var words = Words($"{i.Title} {i.Description}");
                // Both sides are sets, so a word repeated in either report counts once.
                var shared = words.Count(query.Contains);
                // Cosine-style score: 3 shared words between 9 and 4 words gives 3 / sqrt(36) =
                // 0.5, so long descriptions are not favoured just for their length.
                return new IssueMatch(i, shared == 0 ? 0 : shared / Math.Sqrt(words.Count * query.Count), shared);
            })
            .Where(m => m.SharedWords >= MinimumShared(query.Count))
            .OrderByDescending(m => m.Score)
            .ThenByDescending(m => m.SharedWords)
            .ThenByDescending(m => m.Item.ReportedAt)
            .Take(max)
            .ToList();
    }

    /// <summary>A short report still has to share something, or every report finds every other.</summary>
    public static int MinimumShared(int queryWords) => queryWords switch
    {
        < 4 => 1,
        _ => 2,
    };

    /// <summary>
    /// The words that can say two reports are about the same thing. Lower-cased, stemmed and
    /// stripped of the ones everyone says either way.
    /// </summary>
    public static IReadOnlySet<string> Words(string? text)
    {
        // A set, so duplicates collapse and the score sees distinct words only.
        var words = new HashSet<string>(StringComparer.Ordinal);
        var buffer = new System.Text.StringBuilder();

        void Flush()
        {
            // Apostrophes are kept inside a word for "don't", but quote marks wrapped around a
            // word are trimmed.
            var word = buffer.ToString().Trim('\'');
            buffer.Clear();
            // The ignore list is checked on the word and again on its stem, so "keeping" and
            // "keeps" both drop out.
            if (word.Length < MinimumWordLength || s_ignored.Contains(word)) return;

            var stem = Stem(word);
            if (stem.Length >= MinimumWordLength && !s_ignored.Contains(stem)) words.Add(stem);
        }

        // A trailing space forces a final Flush, so the last word is not lost.
        foreach (var ch in (text ?? string.Empty).ToLowerInvariant() + ' ')
        {
            if (char.IsLetterOrDigit(ch) || ch == '\'') buffer.Append(ch);
            else Flush();
        }
        return words;
    }

    /// <summary>
    /// Crude by design - stripping a final ies, ing, ers, ed, er or s is enough for this vocabulary
    /// and needs no library to carry. Deliberately not "s" inside "ss" - "loss" and "press" are not plurals.
    /// </summary>
    public static string Stem(string word)
    {
        ArgumentNullException.ThrowIfNull(word);

        // A number is its own word.
        if (word.All(char.IsDigit)) return word;

        foreach (var suffix in s_suffixes)
        {
            // At least three letters must stay, so "red" or "bus" are never cut down.
            if (word.Length - suffix.Length < 3 || !word.EndsWith(suffix, StringComparison.Ordinal)) continue;
            if (suffix == "s" && word.EndsWith("ss", StringComparison.Ordinal)) continue;

            var trimmed = word[..^suffix.Length];
            // "batteries" becomes "battery", so the singular and the plural match.
            if (suffix == "ies") return trimmed + "y";

            // "signed"/"signing" are the same word, but doubling may only be undone where it was
            // doubled - a vowel, l or s is the root's own final letter.
            if (suffix is "ed" or "ing" or "er" or "ers"
                && trimmed.Length > 3
                && trimmed[^1] == trimmed[^2]
                && !"aeiouls".Contains(trimmed[^1], StringComparison.Ordinal))
                return trimmed[..^1];

            return trimmed;
        }
        return word;
    }

    /// <summary>Said in most reports and in every other one - kept out, because a shared common word proves nothing either way.</summary>
    private static readonly HashSet<string> s_ignored = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "but", "not", "you", "are", "was", "were", "with", "this", "that",
        "they", "them", "then", "than", "when", "what", "which", "who", "why", "how", "have",
        "has", "had", "can", "could", "would", "should", "will", "just", "into", "from", "out",
        "our", "its", "it's", "there", "their", "been", "being", "some", "any", "all", "get", "got",
        "does", "did", "doe", "again", "still", "every", "time", "keep", "keeps", "very", "too",
        "also", "only", "after", "before", "about", "one", "two", "need", "needs", "want",
        "please", "thing", "things", "work", "working", "doesn't", "don't", "isn't", "won't", "didn't", "can't",
        "register",
    };
}
