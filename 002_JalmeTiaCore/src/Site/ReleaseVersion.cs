using System.Globalization;

namespace JalmeTia.Core.Site;

/// <summary>Comparison of release versions: <c>major.minor.patch</c>, with an optional
/// <c>-label</c>. A version with the label sorts before one without it, and label parts are read
/// numerically where both are numbers.</summary>
public static class ReleaseVersion
{
    /// <summary>-1, 0 or 1: whether <paramref name="a"/> comes before, equals or comes after
    /// <paramref name="b"/>.</summary>
    public static int Compare(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // A part that is not a number counts as 0, and a missing minor or patch counts as 0, so
        // "1.2" equals "1.2.0".
        var (numbersA, labelsA) = Split(a);
        var (numbersB, labelsB) = Split(b);

        for (int i = 0; i < 3; i++)
        {
            long x = i < numbersA.Length ? numbersA[i] : 0;
            long y = i < numbersB.Length ? numbersB[i] : 0;
            int c = x.CompareTo(y);
            if (c != 0) { return c; }
        }

        // With equal numbers, a labelled version is a pre-release: "1.0.0-rc" comes before
        // "1.0.0".
        if (labelsA.Length == 0 && labelsB.Length == 0) { return 0; }
        if (labelsA.Length == 0) { return 1; }
        if (labelsB.Length == 0) { return -1; }

        for (int i = 0; i < Math.Max(labelsA.Length, labelsB.Length); i++)
        {
            // A shorter label that matches the start of a longer one sorts first: "rc" comes
            // before "rc.1".
            if (i >= labelsA.Length) { return -1; }
            if (i >= labelsB.Length) { return 1; }
            bool na = long.TryParse(labelsA[i], NumberStyles.None, CultureInfo.InvariantCulture, out long x);
            bool nb = long.TryParse(labelsB[i], NumberStyles.None, CultureInfo.InvariantCulture, out long y);
            // A numeric part sorts before a text part, and two numeric parts compare by value:
            // "rc.2" comes before "rc.10".
            int c = na && nb ? x.CompareTo(y) : na ? -1 : nb ? 1 : string.CompareOrdinal(labelsA[i], labelsB[i]);
            // Sign keeps the result to -1, 0 or 1, since an ordinal string comparison can return
            // any size.
            if (c != 0) { return Math.Sign(c); }
        }
        return 0;
    }

    private static (long[] Numbers, string[] Labels) Split(string v)
    {
        // Only the first dash counts; later dashes belong to the label.
        int dash = v.IndexOf('-', StringComparison.Ordinal);
        long[] numbers = (dash < 0 ? v : v[..dash]).Split('.')
            .Select(n => long.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out long x) ? x : 0L)
            .ToArray();
        string[] labels = dash < 0 ? Array.Empty<string>() : v[(dash + 1)..].Split('.');
        return (numbers, labels);
    }
}
