namespace JalmeTia.Core.Backup;

/// <summary>
/// Where and when the shop's database is backed up.
/// </summary>
/// <remarks>
/// There is one daily backup hour. Each destination the shop has ticked
/// gets its own copy, at that hour or at its own.
/// </remarks>
public sealed record BackupSettings
{
    /// <summary>
    /// The hour a backup runs at unless a destination sets its own.
    /// </summary>
    public static readonly TimeOnly DefaultDailyAt = new(20, 0);

    /// <summary>
    /// The defaults are backup off, no destinations, 20:00, a warning after 24 hours and a test
    /// restore every 7 days.
    /// </summary>
    public static BackupSettings Default { get; } = new();

    public bool On { get; init; }

    public IReadOnlyList<BackupDestinationSettings> Destinations { get; init; } = Array.Empty<BackupDestinationSettings>();

    public TimeOnly DailyAt { get; init; } = DefaultDailyAt;

    /// <summary>How long a destination may go without a good backup before it is overdue.</summary>
    public int WarnAfterHours { get; init; } = 24;

    /// <summary>
    /// How many days apart a test restore runs, or 0 for none.
    /// </summary>
    public int TestRestoreEveryDays { get; init; } = 7;

    /// <summary>Whether the server destination is one of the destinations.</summary>
    public bool ToGtServer =>
        Destinations.Any(d => d.Kind == BackupDestinationKind.GtServer);

    /// <summary>The hour a destination's backup runs at: its own, or <see cref="DailyAt"/>.</summary>
    public TimeOnly AtFor(BackupDestinationSettings destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        return destination.At ?? DailyAt;
    }

    /// <summary>A one-line reason this cannot back up, or null when it can.</summary>
    public string? Problem()
    {
        // The rules run in order and the first one that fails is the only one reported. An empty
        // list is a problem only while backup is on.
        if (On && Destinations.Count == 0)
            return "Turn on at least one destination, or turn backup off.";
        if (WarnAfterHours < 1) return "The warning comes after at least one hour.";
        if (TestRestoreEveryDays < 0) return "Test restores: a number of days, or 0 for none.";

        // At most one of each cloud: two "Google Drive" destinations would be
        // two rows in the ledger telling the same story, each with its own
        // hour, its own alert and its own due backup - and no way for the
        // settings page to tell them apart. Folders may appear twice.
        foreach (var kind in new[]
            { BackupDestinationKind.GtServer, BackupDestinationKind.GoogleDrive, BackupDestinationKind.OneDrive })
        {
            // A fresh destination of the same kind is built only to borrow its Name for the
            // message.
            if (Destinations.Count(d => d.Kind == kind) > 1)
                return new BackupDestinationSettings(kind).Name + " is one destination.";
        }

        // Two rows for one folder would be two schedule rows, and every due
        // backup of it would be judged twice: once per row.
        if (Destinations.Where(d => d.Kind == BackupDestinationKind.Folder)
            .GroupBy(d => d.Key).Any(g => g.Count() > 1))
            return "That folder is listed twice.";

        // Each destination's own problems are checked only after the rules for the whole list. The
        // first failing destination in list order is the one reported.
        return Destinations.Select(d => d.Problem()).FirstOrDefault(p => p is not null);
    }

    /// <summary>The next time a backup is due after <paramref name="now"/> (before it has run).</summary>
    public DateTimeOffset NextDue(DateTimeOffset now)
    {
        // This uses only DailyAt, placed on now's own calendar date and offset. For example, at
        // 20:30 with DailyAt 20:00 the answer is 20:00 tomorrow. At exactly 20:00 it is also
        // tomorrow, because the test below is strict.
        var today = new DateTimeOffset(
            DateOnly.FromDateTime(now.DateTime), DailyAt, now.Offset);
        return today > now ? today : today.AddDays(1);
    }

    /// <summary>The ledger's stable key for one calendar day's backup run.</summary>
    public static string DayKey(DateTimeOffset at) => at.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The text the Settings page keeps the days in, and reads them back out of.
/// </summary>
public static class BackupDays
{
    private static readonly DayOfWeek[] WeekFromMonday =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    /// <summary>
    /// The days a textbox asks for: words only, any case, any of them as
    /// little as three letters (every day starts with its own three), and a
    /// full week reads as none - a blank line, so a box typed with all seven
    /// is the same setting as one left empty.
    /// </summary>
    public static bool TryParse(string? text, out IReadOnlyList<DayOfWeek>? days, out string? problem)
    {
        days = null;
        problem = null;
        var words = (text ?? string.Empty).Trim();
        // "every day" has a space in it, so it must be matched before the words are split apart.
        if (words.Length == 0 || words.Equals("every day", StringComparison.OrdinalIgnoreCase)
                              || words.Equals("daily", StringComparison.OrdinalIgnoreCase))
            return true;

        var chosen = new HashSet<DayOfWeek>();
        foreach (var word in words.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // On the start of a day's name: no two days share their first
            // three letters, so no word has two readings.
            var matched = WeekFromMonday
                .Where(d => word.Length >= 3 && d.ToString().StartsWith(word, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matched.Count != 1)
            {
                problem = $"\"{word}\" is not a day: type days like Mon, Wed, Fri - or leave it blank for every day.";
                return false;
            }

            chosen.Add(matched[0]);
        }

        // HashSet drops repeats, and the days come back Monday-first whatever order they were
        // typed in. For example, "fri mon fri" gives Monday, Friday. All seven days come back as
        // null, the same as a blank box.
        days = chosen.Count == 7 ? null : [.. WeekFromMonday.Where(chosen.Contains)];
        return true;
    }

    /// <summary>
    /// The days as the textbox shows them: Monday first, three letters each ("Mon, Wed, Fri"),
    /// which <see cref="TryParse"/> reads back as the same days. No list - every day - is a blank line.
    /// </summary>
    public static string Format(IReadOnlyList<DayOfWeek>? days) =>
        days is null ? string.Empty
            : string.Join(", ", WeekFromMonday.Where(days.Contains).Select(d => d.ToString()[..3]));
}
