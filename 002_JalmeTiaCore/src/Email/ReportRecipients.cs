using System.Globalization;

namespace JalmeTia.Core.Email;

/// <summary>
/// The addressing of a report that may be mailed: who it was sent to, and the one parse of what the
/// address box says - shared because an automatic report's setting, a reprint's addressing and the
/// composer must never disagree about what a list of addresses looks like.
///
/// <para>Where it is remembered: on <see cref="OutgoingEmail.About"/> - the email that was sent -
/// rather than a second place that would have to be kept in step.</para>
/// </summary>
public static class ReportRecipients
{
    /// <summary>
    /// The most addresses one letter is sent to.
    /// </summary>
    public const int Most = 10;

    /// <summary>
    /// Every written address, in the order they were written, split on commas, semicolons and white
    /// space.
    /// </summary>
    public static IReadOnlyList<string> Pieces(string? text)
    {
        return (text ?? string.Empty).Split([',', ';', ' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The distinct addresses a box is to send to - or, when the box is empty, holds something that is
    /// not an address or holds too many, why it cannot.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? text, out string? problem)
    {
        IReadOnlyList<string> pieces = Pieces(text);
        // Every piece is checked before duplicates are removed, so a bad address is named even if
        // it appears twice.
        problem = pieces.Count == 0 ? "Type an email address, or pick one."
            : pieces.FirstOrDefault(p => !EmailAddress.LooksRight(p)) is { } wrong ? "\"" + wrong + "\" is not an email address."
            : null;
        if (problem is not null)
            return Array.Empty<string>();
        // Duplicates differing only in case count once, and the first spelling is kept. The limit
        // is applied after this, so eleven entries with one repeat still pass.
        List<string> addresses = pieces.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (addresses.Count > Most)
        {
            problem = string.Create(CultureInfo.InvariantCulture, $"At most {Most} addresses at a time.");
            return Array.Empty<string>();
        }
        return addresses;
    }

    /// <summary>How a list of addresses is written as <see cref="OutgoingEmail.To"/>.</summary>
    public static string Join(IEnumerable<string> addresses) => string.Join(", ", addresses);

    /// <summary>
    /// The addresses the letters filed under <paramref name="about"/> were sent to last time: those of
    /// the newest such letter.
    /// <para>Empty when no such letter is there to find.</para>
    /// </summary>
    public static IReadOnlyList<string> Last(IEnumerable<OutgoingEmail> outbox, string about)
    {
        ArgumentNullException.ThrowIfNull(outbox);
        List<OutgoingEmail> sameKind = outbox
            .Where(m => string.Equals(m.About, about, StringComparison.Ordinal))
            .ToList();
        if (sameKind.Count == 0)
            return Array.Empty<string>();
        // Only letters with the newest QueuedAt count. Letters queued at the very same moment all
        // contribute their To text.
        DateTimeOffset newest = sameKind.Max(m => m.QueuedAt);
        List<string> addresses = new();
        // Each To is split into single addresses, so one letter gives one entry per address it
        // went to.
        addresses.AddRange(sameKind.Where(m => m.QueuedAt == newest)
            .SelectMany(m => Pieces(m.To)).Distinct(StringComparer.OrdinalIgnoreCase));
        return addresses;
    }
}
